/*
 * Runs the database import dialog over a JSON list of import configurations and returns the edited
 * list as JSON. PopulateForms deserializes the list and picks the configuration for a worksheet
 * row, or creates one. It then shows the dialog modally. While the dialog is open, its handlers
 * call back into these static methods. All of them share the dialog, the list and the current
 * configuration held in static fields, so PopulateForms must run before any of them.
 * Configurations are addressed by Id. Next and Prev move by one Id, and Next creates
 * configurations as needed.
 */
using System;
using System.Collections.Generic;
using Xl = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using System.Linq;
using XLRaterUI.Configs;
using System.Windows;
using Newtonsoft.Json;
using System.Windows.Controls;
using XLRaterUI;
using XLRaterCore.AI;
using XLRaterCore.AI.Providers;

namespace XLRaterUI
{
    public static class DatabaseImportForm
    {
        #region Variables

        /// <summary>
        /// Set by PopulateForms. Every other method assumes it is non-null.
        /// </summary>
        private static XLRaterUI.DatabaseImport _databaseImport;


        /// <summary>
        /// The configuration on screen. It is an element of _configs, so changes made by
        /// UpdateConfigFromForm reach the serialized result.
        /// </summary>
        private static DatabaseImportConfig _config;
        private static List<DatabaseImportConfig> _configs;
        private static Xl.Application _excelApplication;

        #endregion

        /// <summary>
        /// Returns the JSON of the configuration list after the dialog closes. If the list was
        /// never built, for example because deserialization threw, the input json is returned
        /// unchanged.
        /// </summary>
        public static string PopulateForms(Xl.Application app, string json, int rw)
        {

            _configs = null;
            try
            {
                _databaseImport = new DatabaseImport();

                _excelApplication = app;
                _configs = JsonConvert.DeserializeObject<List<DatabaseImportConfig>>(json);

                if (_configs != null && _configs.Count > 0)
                {
                    // Continue
                }
                else
                {
                    if (_configs == null) _configs = new List<DatabaseImportConfig>();
                }

                // Matches a configuration whose error log cell ends with "$" plus the row. For
                // example, rw = 7 matches "$C$7" but not "$C$17".
                _config = _configs.FirstOrDefault(c => c.ErrorLogCellAddress.EndsWith(string.Format("${0}",rw)));
                if (_config == null)
                {
                    // With no match and rw above the highest Id, a new configuration is appended
                    // with Id max+1. For example, an empty list gives Id 1. Otherwise the
                    // configuration with Id 1 is shown. First throws if there is none, and the
                    // catch then returns the current list.
                    int maxId = _configs.Count == 0 ? 0 : _configs.Max(x => x.Id);
                    if(rw > maxId)
                    {
                        _config = new DatabaseImportConfig(maxId + 1);
                        _configs.Add(_config);
                    }
                    else
                    {
                        _config = _configs.First(c => c.Id.Equals(1));
                    }
                }

                RefreshUserForm(_config);
                _databaseImport.ShowDialog();

                return JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
            catch
            {
                return _configs is null ? json : JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
        }

        public static void ClearUserForm()
        {
            try
            {
                _databaseImport.ButtonUpdate.IsEnabled = false;
                _databaseImport.ComboBoxDatabase.Text = "";
                _databaseImport.TextBoxDestinationSheet.Text = "";
                _databaseImport.TextBoxDataSource.Text = "";
                _databaseImport.TextBoxQuery.Text = "";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public static void RefreshUserForm(DatabaseImportConfig config)
        {
            try
            {
                ClearUserForm();
                // The title uses the config parameter's Id. The fields below are read from
                // _config, so callers pass _config.
                _databaseImport.Title = string.Format("[{0}] - Import", config.Id);
                _databaseImport.ComboBoxDatabase.Text = _config.DataBase;
                DatabaseSelectionChanged();

                string dbase = _config.DataBase.ToLower();
                

                if (dbase.Equals("excel") || dbase.Equals("text") || dbase.Equals("csv"))
                {
                    // The first letter of the stored Header selects the first header item that
                    // starts with it. The loop writes "Yes" for each non-matching item until a
                    // match breaks out, so the result is "Yes" when nothing matches.
                    string header = _config.Header.Trim().ToLower().Substring(0,1);
                    foreach (ComboBoxItem item in _databaseImport.ComboBoxHeader.Items)
                    {
                        if (item.Content.ToString().ToLower().StartsWith(header))
                        {
                            _databaseImport.ComboBoxHeader.Text = item.Content.ToString();
                            break;
                        }
                        else _databaseImport.ComboBoxHeader.Text = "Yes";
                    }
                    
                }
                if (dbase.Equals("text") || dbase.Equals("csv"))
                {
                    _databaseImport.TextBoxDelimiter.Text = _config.Delimiter;
                    _databaseImport.CheckBoxImportAsText.IsChecked = _config.ImportAsText;
                }
                _databaseImport.TextBoxDestinationSheet.Text = _config.OutputSheet;
                _databaseImport.TextBoxDataSource.Text = _config.DataSource;
                _databaseImport.TextBoxQuery.Text = _config.Query;
                _databaseImport.TextBlockError.Text = string.Empty;
                // Setting the controls above raises their change handlers, which enable Update.
                // Disabling it here marks the freshly loaded form as unsaved-free.
                _databaseImport.ButtonUpdate.IsEnabled = false;
            }
            catch (Exception ex)
            {
                _databaseImport.TextBlockError.Text = ex.Message;
            }
        }

        /// <summary>
        /// Moves only when the stored configuration has its required fields. The form text is not
        /// checked. Moving past the highest Id appends a new empty configuration with that Id.
        /// </summary>
        public static void NextConfig()
        {
            if (!RequiredFieldsPresent())
                return;
            int configId = _config.Id + 1;
            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));
            if (_config != null)
            {
                RefreshUserForm(_config);
            }
            else
            {
                _config = new DatabaseImportConfig(configId);
                _configs.Add(_config);
                RefreshUserForm(_config);
            }
        }

        /// <summary>
        /// Stops at Id 1. The form is refreshed only when a configuration with the previous Id is
        /// found.
        /// </summary>
        public static void PreviousConfig()
        {
            var configId = _config.Id - 1;
            if (configId == 0)
                return;
            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));
            if (_config != null)
            {
                RefreshUserForm(_config);
            }
        }

        /// <summary>
        /// Each missing field adds its own line to the error text. For example, an empty Query and
        /// an empty DataSource produce two lines, in the order of the checks.
        /// </summary>
        public static bool RequiredFieldsPresent()
        {
            if (string.IsNullOrWhiteSpace(_config.DataBase) || string.IsNullOrWhiteSpace(_config.OutputSheet) || string.IsNullOrWhiteSpace(_config.DataSource) || string.IsNullOrWhiteSpace(_config.Query))
            {
                var errorText = ((string.IsNullOrWhiteSpace(_config.DataBase)) ? "\r - File Path " : "") +
                    ((string.IsNullOrWhiteSpace(_config.OutputSheet)) ? "\r - Destination sheet" : "") +
                    ((string.IsNullOrWhiteSpace(_config.DataSource)) ? "\r - Data source" : "") +
                    ((string.IsNullOrWhiteSpace(_config.Query)) ? "\r - Query" : "");
                _databaseImport.TextBlockError.Text = "Please fill the required fields " + errorText;
                return false;
            }
            else
            {
                _databaseImport.TextBlockError.Text = "";
                return true;
            }

        }

        /// <summary>
        /// Enabling Update is the only change tracking. CheckIfConfigurationUpdated and
        /// ButtonUpdate_Click read it as the unsaved-changes flag.
        /// </summary>
        public static void UpdateConfiguration()
        {
            _databaseImport.ButtonUpdate.IsEnabled = true;
        }

        /// <summary>
        /// Resets every option to its default first, so switching between types never leaves
        /// another type's options visible. A type not listed below keeps those defaults: grids
        /// hidden, Browse and credentials disabled, and the query builder enabled.
        /// </summary>
        public static void DatabaseSelectionChanged()
        {
            _databaseImport.GridHeader.Visibility = Visibility.Hidden;
            _databaseImport.GridText.Visibility = Visibility.Hidden;
            _databaseImport.GridAiQuery.Visibility = Visibility.Hidden;
            _databaseImport.ButtonAddCredential.IsEnabled = false;
            _databaseImport.ButtonBrowse.IsEnabled = false;
            _databaseImport.ButtonQueryBuilder.IsEnabled = true;

            switch (_databaseImport.ComboBoxDatabase.Text.ToLower())
            {
                case "excel":
                    _databaseImport.GridHeader.Visibility = Visibility.Visible;
                    _databaseImport.ButtonBrowse.IsEnabled = true;
                    break;
                case "text":
                case "csv":
                    _databaseImport.GridHeader.Visibility = Visibility.Visible;
                    _databaseImport.GridText.Visibility = Visibility.Visible;
                    _databaseImport.ButtonBrowse.IsEnabled = true;
                    break;
                case "xml":
                    _databaseImport.ButtonBrowse.IsEnabled = true;
                    break;
                case "access":
                    _databaseImport.ButtonBrowse.IsEnabled = true;
                    break;
                case "oracle":
                    _databaseImport.ButtonQueryBuilder.IsEnabled = false;
                    _databaseImport.ButtonAddCredential.IsEnabled = true;
                    _databaseImport.GridAiQuery.Visibility = Visibility.Visible;
                    break;
                case "postgres":
                    _databaseImport.ButtonQueryBuilder.IsEnabled = false;
                    _databaseImport.ButtonAddCredential.IsEnabled = true;
                    _databaseImport.GridAiQuery.Visibility = Visibility.Visible;
                    break;
            }
        }

        public static void UpdateConfigFromForm()
        {
            _config.DataBase = _databaseImport.ComboBoxDatabase.Text;
            _config.OutputSheet = _databaseImport.TextBoxDestinationSheet.Text;
            
            // For these four types, header, delimiter and import-as-text are cleared. Every other
            // value, including Excel and an unlisted type, copies them from the form.
            if (_config.DataBase.ToLower().Equals("oracle") || _config.DataBase.ToLower().Equals("access") || _config.DataBase.ToLower().Equals("xml") || _config.DataBase.ToLower().Equals("postgres"))
            {
                _config.Header = null;
                _config.Delimiter = null;
                _config.ImportAsText = false;
            }
            else
            {
                _config.Header = _databaseImport.ComboBoxHeader.Text;
                _config.Delimiter = _databaseImport.TextBoxDelimiter.Text;
                _config.ImportAsText = _databaseImport.CheckBoxImportAsText.IsChecked.GetValueOrDefault();
            }
            _config.DataSource = _databaseImport.TextBoxDataSource.Text;
            _config.Query = _databaseImport.TextBoxQuery.Text;
        }

        /// <summary>
        /// Asks the AI to generate SQL for the selected database and drops the SQL it
        /// returns into the Query textbox. Surfaces any error on the form rather than
        /// throwing, so a UI click can't crash the dialog.
        /// </summary>
        public static async System.Threading.Tasks.Task GenerateAiQueryAsync()
        {
            string naturalLanguage = _databaseImport.TextBoxAiPrompt.Text?.Trim();
            if (string.IsNullOrWhiteSpace(naturalLanguage))
            {
                _databaseImport.TextBlockError.Text = "Describe what you want first, then click Generate with AI.";
                return;
            }
            string dataSource = _databaseImport.TextBoxDataSource.Text?.Trim();
            if (string.IsNullOrWhiteSpace(dataSource))
            {
                _databaseImport.TextBlockError.Text = "Fill in the Data Source (connection string) first.";
                return;
            }

            string dbase = _databaseImport.ComboBoxDatabase.Text.ToLower();
            // The button's caption is saved so the finally block can restore it. That block also
            // runs after the early return for unsupported types.
            object originalContent = _databaseImport.ButtonGenerateAiQuery.Content;

            try
            {
                _databaseImport.ButtonGenerateAiQuery.IsEnabled = false;
                _databaseImport.ButtonGenerateAiQuery.Content = "Generating…";
                _databaseImport.TextBlockError.Text = string.Empty;

                var orchestrator = new ExternalDbSqlOrchestrator();
                string sql;
                if (dbase.Equals("oracle"))
                {
                    // Credentials come from the stored configuration and are set by AddCredential,
                    // not by the form. Missing values are passed as empty strings.
                    sql = await orchestrator.GenerateSqlForOracleAsync(
                        dataSource,
                        _config.UserId ?? string.Empty,
                        _config.Password ?? string.Empty,
                        naturalLanguage);
                }
                else if (dbase.Equals("postgres"))
                {
                    sql = await orchestrator.GenerateSqlForPostgresAsync(
                        dataSource,
                        _config.UserId ?? string.Empty,
                        _config.Password ?? string.Empty,
                        naturalLanguage);
                }
                else
                {
                    _databaseImport.TextBlockError.Text = "AI query generation is only available for Oracle and Postgres.";
                    return;
                }

                _databaseImport.TextBoxQuery.Text = sql;
                // The new SQL is not saved into the configuration here. It only marks the form as
                // changed so that Update or navigation can store it.
                UpdateConfiguration();
            }
            catch (Exception ex)
            {
                _databaseImport.TextBlockError.Text = "AI generation failed: " + ex.Message;
            }
            finally
            {
                _databaseImport.ButtonGenerateAiQuery.IsEnabled = true;
                _databaseImport.ButtonGenerateAiQuery.Content = originalContent;
            }
        }

        public static void AddCredential()
        {
            // The credential form returns the user id at index 0 and the password at index 1. Both
            // overwrite the stored values.
            string [] result = CredentialForm.AddCredential(_config.UserId, _config.Password);
            _config.UserId = result[0];
            _config.Password = result[1];
        }

        /// <summary>
        /// Passes the current, possibly unsaved, form values rather than the stored configuration.
        /// </summary>
        public static string GetQueryFromQueryBuilder() =>
             QueryBuilderForm.PopulateForms(_excelApplication, _databaseImport.TextBoxDataSource.Text, _databaseImport.ComboBoxDatabase.Text, _databaseImport.ComboBoxHeader.Text, _databaseImport.TextBoxDelimiter.Text);

    }
}
