/*
 * Opens a modal window for picking and editing named task lists, loading the task configurations
 * from JSON into a combo box and showing the step configurations from eight other JSON arrays as a
 * category tree. The static fields keep the window and the configuration list between calls, so
 * UpdateConfig, GetTaskList and UpdateSelectedTaskInConfig only work after PopulateForm has
 * created the window. Those methods change the configuration objects in place, and once the dialog
 * closes the whole list is serialized back to indented JSON and returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Newtonsoft.Json;
using XLRaterUI.Configs;

namespace XLRaterUI
{
    public static class TaskForm
    {
        /// <summary>
        /// A new window is created on each PopulateForm call, and every other static method reaches
        /// the controls through this field.
        /// </summary>
        private static TaskWindow _task;
        private static TaskConfig _config;
        private static List<TaskConfig> _configs;

        /// <summary>
        /// Holds the sheet names from the latest PopulateForm call until the next call replaces
        /// them.
        /// </summary>
        public static List<string> SheetsList;
        
        public static string PopulateForm(string importJson, string databaseImportJson, string processJson,string dashboardJson, string excelExportJson, string powerpointJson,string mailJson, string taskConfigJson, string sharePointConfigJson, List<string> sheets)
        {
            _task = new TaskWindow
            {
                
            };

            // A JSON text of "null" deserializes to null, so the empty-list fallback lets the
            // loops and the Add in UpdateConfig work without null checks.
            _configs = JsonConvert.DeserializeObject<List<TaskConfig>>(taskConfigJson) 
                ?? new List<TaskConfig>();
            
            SheetsList = sheets;

            foreach (var config in _configs)
            {
                _task.ComboBoxTask.Items.Add(config.Name);
            }
            
            // The tree is filled before a task is selected, and both happen before ShowDialog, so
            // the window opens already populated.
            PopulateTreeView(importJson,databaseImportJson, processJson,dashboardJson, excelExportJson, powerpointJson, mailJson, sharePointConfigJson);

            SelectFirstTask();
            
            // Blocks until the window closes; whatever the other static methods changed in
            // _configs during that time is what gets serialized below.
            _task.ShowDialog();

            return JsonConvert.SerializeObject(_configs, Formatting.Indented);
        }

        /// <summary>
        /// Shows the first configuration's name and steps when the list is non-empty; with no
        /// configurations the combo text and list box stay empty.
        /// </summary>
        private static void SelectFirstTask()
        {
            if (_configs.Count > 0)
            {
                _config = _configs[0];
                _task.ComboBoxTask.Text = _config.Name;
                foreach (var taskName in _config.TaskList)
                {
                    _task.ListBoxTask.Items.Add(taskName);
                }
            }
        }

        /// <summary>
        /// Matches the combo text by exact, case-sensitive Equals, and also leaves _config pointing
        /// at the match or at null. When nothing matches, a fresh empty list is returned and not
        /// stored in any configuration.
        /// </summary>
        public static List<string> GetTaskList()
        {
            var taskName = _task.ComboBoxTask.Text;
            _config = _configs.FirstOrDefault(x => x.Name.Equals(taskName));
            return _config == null ? new List<string>() : _config.TaskList;
        }

        /// <summary>
        /// Adds the top-level nodes in a fixed order: Import, Database Import, Process, Dashboard,
        /// Export, Powerpoint, Email, SharePoint, RunMacro, CalculateFormula. Each category header
        /// is added even when its JSON gives null, so the tree shape is the same for every call.
        /// Each item gets one child node, named by Id except for Process and Dashboard.
        /// </summary>
        private static void PopulateTreeView(string importJson, string databaseImportJson, string processJson,string dashboardJson, string excelExportJson, string powerpointJson, string mailJson, string sharePointConfigJson)
        {
            var importConfigs = JsonConvert.DeserializeObject<List<InputConfig>>(importJson);
            
            var importTreeViewItem = new TreeViewItem
            {
                Header = "Import"
            };

            _task.TreeViewConfig.Items.Add(importTreeViewItem);
            
            if (importConfigs != null)
            {
                foreach(var importConfig in importConfigs )
                {
                    var importChildItem = new TreeViewItem
                    {
                        Header = importConfig.Id,
                        IsExpanded = true
                    };
                
                    importTreeViewItem.Items.Add(importChildItem);
                }
            }

            var databaseImportConfigs = JsonConvert.DeserializeObject<List<DatabaseImportConfig>>(databaseImportJson);
            
            // Reuses the variable; the Import node was already added to the tree, so reassigning
            // it does not change that node.
            importTreeViewItem = new TreeViewItem
            {
                Header = "Database Import"
            };

            _task.TreeViewConfig.Items.Add(importTreeViewItem);
            
            if (databaseImportConfigs != null)
            {
                foreach(var databaseImportConfig in databaseImportConfigs )
                {
                    var importChildItem = new TreeViewItem
                    {
                        Header = databaseImportConfig.Id,
                        IsExpanded = true
                    };
                
                    importTreeViewItem.Items.Add(importChildItem);
                }
            }

            var processConfig = JsonConvert.DeserializeObject<List<ProcessConfig>>(processJson);
            
            var processTreeViewItem = new TreeViewItem
            {
                Header = "Process"
            };

            _task.TreeViewConfig.Items.Add(processTreeViewItem);

            if (processConfig != null)
            {
                foreach (var config in processConfig)
                {
                    // Process entries are labelled by their data sheet name rather than an Id.
                    TreeViewItem processChildItem = new TreeViewItem
                    {
                        Header = config.DataSheetName,
                        IsExpanded = true
                    };

                    processTreeViewItem.Items.Add(processChildItem);
                }
            }

            var dashboardConfig = JsonConvert.DeserializeObject<List<DashboardConfig>>(dashboardJson);

            var dashboardTreeViewItem = new TreeViewItem
            {
                Header = "Dashboard"
            };

            _task.TreeViewConfig.Items.Add(dashboardTreeViewItem);

            if (dashboardConfig != null)
            {
                foreach (var config in dashboardConfig)
                {
                    // Dashboard entries are labelled by their destination address.
                    TreeViewItem dashboardChildItem = new TreeViewItem
                    {
                        Header = config.DestinationAddress,
                        IsExpanded = true
                    };

                    dashboardTreeViewItem.Items.Add(dashboardChildItem);
                }
            }

            var excelExportConfigs = JsonConvert.DeserializeObject<List<ExcelConfig>>(excelExportJson);

            var exportTreeViewItem = new TreeViewItem
            {
                Header = "Export"
            };

            _task.TreeViewConfig.Items.Add(exportTreeViewItem);
            
            if (excelExportConfigs != null)
            {
                foreach(var config in excelExportConfigs )
                {
                    var exportChildItem = new TreeViewItem
                    {
                        Header = config.Id,
                        IsExpanded = true
                    };
                
                    exportTreeViewItem.Items.Add(exportChildItem);
                }
            }

            var outputConfigs = JsonConvert.DeserializeObject<List<PowerpointConfig>>(powerpointJson);

            var outputTreeViewItem = new TreeViewItem
            {
                Header = "Powerpoint"
            };

            _task.TreeViewConfig.Items.Add(outputTreeViewItem);
            
            if (outputConfigs != null)
            {
                foreach(var outputConfig in outputConfigs )
                {
                    var outputChildItem = new TreeViewItem
                    {
                        Header = outputConfig.Id,
                        IsExpanded = true
                    };
                
                    outputTreeViewItem.Items.Add(outputChildItem);
                }
            }

            var mailConfig = JsonConvert.DeserializeObject<List<MailConfig>>(mailJson);

            var mailTreeViewItem = new TreeViewItem
            {
                Header = "Email"
            };

            _task.TreeViewConfig.Items.Add(mailTreeViewItem);
            
            if (mailConfig != null)
            {
                foreach(var config in mailConfig )
                {
                    var mailChildItem = new TreeViewItem
                    {
                        Header = config.Id,
                        IsExpanded = true
                    };
                
                    mailTreeViewItem.Items.Add(mailChildItem);
                }
            }
            
            var sharePointConfigs = JsonConvert.DeserializeObject<List<SharePointConfig>>(sharePointConfigJson);

            var sharePointTreeViewItem = new TreeViewItem
            {
                Header = "SharePoint"
            };

            _task.TreeViewConfig.Items.Add(sharePointTreeViewItem);
            
            if (sharePointConfigs != null)
            {
                foreach(var config in sharePointConfigs )
                {
                    var sharePointChildItem = new TreeViewItem
                    {
                        Header = config.Id,
                        IsExpanded = true
                    };
                
                    sharePointTreeViewItem.Items.Add(sharePointChildItem);
                }
            }
            
            // These two categories have no JSON input, so they never get child nodes.
            var macroTreeViewItem = new TreeViewItem
            {
                Header = "RunMacro"
            };

            _task.TreeViewConfig.Items.Add(macroTreeViewItem);
            
            var calculateFormulaTreeViewItem = new TreeViewItem
            {
                Header = "CalculateFormula"
            };

            _task.TreeViewConfig.Items.Add(calculateFormulaTreeViewItem);
        }

        /// <summary>
        /// Saves the list box contents as the steps of the task named in the combo box. It creates
        /// that task first if the name is new and not blank.
        /// </summary>
        public static void UpdateConfig()
        {
            var taskName = _task.ComboBoxTask.Text;
            // Takes a snapshot of the items; Cast throws InvalidCastException if any item is not a
            // string.
            var taskList = _task.ListBoxTask.Items.Cast<string>().ToList();

            _config = null;
            // Any exception during the lookup is swallowed and leaves _config null, so the code
            // below treats the name as unmatched.
            try
            {
                _config = _configs.FirstOrDefault(x => x.Name.Equals(taskName));                
            }
            catch
            {
                // ignored
            }

            // For example, the text "Monthly" with no matching configuration appends a new
            // TaskConfig named "Monthly". A blank or whitespace name with no match saves nothing.
            if ((_config == null) && (!string.IsNullOrWhiteSpace(taskName)))
            {
                _config = new TaskConfig
                {
                    Name = taskName
                };

                _configs.Add(_config);
            }

            // Replaces the whole step list with the snapshot rather than merging, so removed list
            // box items disappear from the configuration.
            if (_config != null)
            {
                _config.TaskList = taskList;
            }
        }

        /// <summary>
        /// Sets TaskSelected to true on every configuration whose name equals the combo text and to
        /// false on all others. If no name matches, none stays selected.
        /// </summary>
        public static void UpdateSelectedTaskInConfig()
        {
            foreach (var config in _configs)
            {
                config.TaskSelected = false;
                if (config.Name.Equals(_task.ComboBoxTask.Text))
                {
                    config.TaskSelected = true;
                }
            }

            // Closing the window ends ShowDialog, so PopulateForm then returns the serialized list
            // with these flags.
            _task.Close();
        }
    }
}
