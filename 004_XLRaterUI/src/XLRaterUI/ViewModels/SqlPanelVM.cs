/*
 * Turns a typed prompt into SQL through the AI orchestrator and shows the result and progress. The
 * command starts a generation against the DuckDB runtime executor's connection and cancels any
 * earlier one. Progress and errors are reported through Status.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows;
using XLRaterUI.Common;
using XLRaterCore.AI;

namespace XLRaterUI.ViewModels
{
    public class SqlPanelVM : INotifyPropertyChanged
    {
        private string _sqlText;
        public string SqlText
        {
            get => _sqlText;
            set
            {
                _sqlText = value;
                Notify(nameof(SqlText));
            }
        }

        private string _prompt;
        public string UserPromptText
        {
            get => _prompt;
            set
            {
                _prompt = value;
                Notify(nameof(UserPromptText));
            }
        }

        private string _status;
        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                Notify(nameof(Status));
            }
        }

        public ICommand GenerateSqlCommand { get; }

        private CancellationTokenSource _cts;
        private readonly AiSqlOrchestrator _ai = new AiSqlOrchestrator(null);

        public SqlPanelVM()
        {
            // The command is enabled only while the prompt has non-blank text.
            GenerateSqlCommand = new RelayCommand(ExecuteGenerate, param => !string.IsNullOrWhiteSpace(UserPromptText));
        }

        private void ExecuteGenerate(object param)
        {
            // The task is not awaited; GenerateAsync reports its own failures through Status.
            _ = GenerateAsync();
        }

        private async Task GenerateAsync()
        {
            // Cancels a generation still in progress before starting a new one with a fresh token.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();

            Status = "Generating SQL...";

            try
            {
                SqlText = await _ai.GenerateSqlAsync(XLRaterCore.Runtime.DuckDbRuntime.Executor.Connection, UserPromptText, _cts.Token);
                Status = string.Empty;
            }
            catch (OperationCanceledException)
            {
                // A cancelled run clears the status without reporting an error.
                Status = string.Empty;
            }
            catch (Exception ex)
            {
                // Other failures show their message in Status, and the previous SqlText is left
                // unchanged.
                Status = "Error: " + ex.Message;
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
