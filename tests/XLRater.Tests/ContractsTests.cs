/*
 * Tests contract-level rules with no Excel or engine behind them. These cover how cleaning
 * strategies are routed and how profile column types follow DuckDB type names. They also check
 * that offline licence validation refuses both a missing file and a certificate for another
 * machine.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Xunit;
using XLRaterContracts.Extensions;
using XLRaterContracts.Licensing;
using XLRaterContracts.Models.Cleaning;
using XLRaterContracts.Models.Profiler;

namespace XLRater.Tests
{
    public class ContractsTests
    {
        [Theory]
        [InlineData(CleaningStrategy.Mean, false, false)]
        [InlineData(CleaningStrategy.IqrClip, false, true)]
        [InlineData(CleaningStrategy.KnnImputation, true, false)]
        [InlineData(CleaningStrategy.LofClip, true, true)]
        public void Router_sends_each_strategy_to_its_engine(CleaningStrategy s, bool python, bool outlier)
        {
            // In all four cases a strategy belongs to exactly one engine, Python or DuckDB. Being
            // an outlier strategy varies independently of the engine.
            Assert.Equal(python, CleaningStrategyRouter.IsPythonStrategy(s));
            Assert.Equal(!python, CleaningStrategyRouter.IsDuckDbStrategy(s));
            Assert.Equal(outlier, CleaningStrategyRouter.IsOutlierStrategy(s));
        }

        [Fact]
        public void Column_profile_types_follow_the_duckdb_type_name()
        {
            var p = new ColumnProfile { DType = "BIGINT" };
            Assert.True(p.IsNumeric());
            Assert.False(p.IsCategorical());
            Assert.True(new ColumnProfile { DType = "TIMESTAMP WITH TIME ZONE" }.IsDate());
            Assert.True(new ColumnProfile { DType = "VARCHAR" }.IsCategorical());
            Assert.False(new ColumnProfile().IsBoolean());
        }

        [Fact]
        public void Offline_licence_with_a_bad_signature_or_other_machine_is_refused()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XL++", "license.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string installed = File.Exists(path) ? File.ReadAllText(path) : null;   // a real licence is put back afterwards
            try
            {
                // Deleting the file first shows that a machine without a licence is refused. The
                // certificate written next fills every field but names another machine and carries
                // an arbitrary signature, so either check can be the one that rejects it.
                File.Delete(path);
                Assert.False(LicenseValidator.Validate());
                var cert = new { product = "XL++", firstname = "A", lastname = "B", email = "a@b.c", empid = "1",
                    machineid = "OTHERMACHINE00000000", expiry = "2099-12-31",
                    signature = Convert.ToBase64String(new byte[256]) };
                File.WriteAllText(path, JsonConvert.SerializeObject(cert));
                Assert.False(LicenseValidator.Validate());
            }
            finally
            {
                // This runs even when an assertion fails: the test file is removed and any licence
                // found earlier is written back.
                File.Delete(path);
                if (installed != null) File.WriteAllText(path, installed);
            }
        }
    }
}
