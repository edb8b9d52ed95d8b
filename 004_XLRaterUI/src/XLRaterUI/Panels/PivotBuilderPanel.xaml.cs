/*
 * Code-behind for a WPF panel that shows pivot-building controls bound to a view model and hands
 * each user action to callbacks set from outside. BindViewModel sets the data context and, when a
 * form is passed, asks that form to validate SQL the user has edited by hand. The template
 * drop-down keeps a placeholder in its first slot and maps a chosen name back to the template list
 * supplied through RefreshTemplates. Each callback is optional, and when one is unset its button
 * does nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using XLRaterCore.Pivot;
using XLRaterUI.Forms;
using XLRaterUI.ViewModels;

namespace XLRaterUI.Panels
{
    public partial class PivotBuilderPanel : UserControl
    {
        private PivotBuilderVM _vm;
        private PivotBuilderForm _form;
        /// <summary>
        /// Starts empty so a selection made before RefreshTemplates finds nothing instead of
        /// failing on null.
        /// </summary>
        private List<PivotTemplateStore.PivotTemplate> _templates = new List<PivotTemplateStore.PivotTemplate>();

        // ── Callbacks wired by PaneManager ───────────────────────────────────────
        public Action<string> OnSaveTemplateClicked { get; set; }
        public Action<PivotTemplateStore.PivotTemplate> OnLoadTemplateClicked { get; set; }
        public Action<string> OnDeleteTemplateClicked { get; set; }
        public Action OnShowHistoryClicked { get; set; }
        public Action OnJoinTablesClicked { get; set; }
        public Action OnPrevPivot { get; set; }
        public Action OnNextPivot { get; set; }

        public PivotBuilderPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call once after construction, because each call subscribes another TextChanged handler.
        /// Validation fires only when the view model reports a manual edit, so text changes coming
        /// from generated SQL are not sent to the form here.
        /// </summary>
        public void BindViewModel(PivotBuilderVM vm, PivotBuilderForm form = null)
        {
            _vm = vm;
            _form = form;
            DataContext = vm;

            // Drive validation whenever user edits the SQL text box directly
            if (TextBoxGeneratedSql != null)
                TextBoxGeneratedSql.TextChanged += (s, e) =>
                {
                    if (_vm?.SqlManuallyEdited == true)
                        _form?.ValidateSql(_vm.GeneratedSql);
                };
        }

        // ── Template loading ──────────────────────────────────────────────────────
        public void RefreshTemplates(List<PivotTemplateStore.PivotTemplate> templates)
        {
            // A null list is treated as empty, leaving only the placeholder entry.
            _templates = templates ?? new List<PivotTemplateStore.PivotTemplate>();
            var names = new List<string> { "— Load template —" };
            foreach (var t in _templates) names.Add(t.Name);
            ComboBoxTemplates.ItemsSource = names;
            // Selecting the placeholder here loads nothing, because the selection handler ignores
            // index 0.
            ComboBoxTemplates.SelectedIndex = 0;
        }

        private void ComboBoxTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is the placeholder and -1 means no selection; both are ignored, which also
            // stops the reset below from loading anything when it re-raises this event.
            if (ComboBoxTemplates.SelectedIndex <= 0) return;
            string name = ComboBoxTemplates.SelectedItem as string;
            // Matching by name returns the first template when two share the same name.
            var template = _templates.Find(t => t.Name == name);
            if (template != null)
                OnLoadTemplateClicked?.Invoke(template);
            // Resets to the placeholder so that picking the same template again raises another
            // selection change.
            ComboBoxTemplates.SelectedIndex = 0;
        }

        // ── Template save/delete ──────────────────────────────────────────────────
        private void SaveTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new TemplateNameDialog();
            if (dlg.ShowDialog() == true)
            {
                // Blank names are dropped, and surrounding spaces are trimmed before the callback
                // receives the name.
                if (!string.IsNullOrWhiteSpace(dlg.TemplateName))
                    OnSaveTemplateClicked?.Invoke(dlg.TemplateName.Trim());
            }
        }
        private void DeleteTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the name dialog with a different title; the entered name is passed on trimmed
            // and is not checked against the loaded templates here.
            var dlg = new TemplateNameDialog { Title = "Delete Template" };
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.TemplateName))
                OnDeleteTemplateClicked?.Invoke(dlg.TemplateName.Trim());
        }
        // ── History ───────────────────────────────────────────────────────────────
        private void ShowHistory_Click(object sender, RoutedEventArgs e) => OnShowHistoryClicked?.Invoke();
        // ── Prev / Next navigation ────────────────────────────────────────────────
        private void PrevPivot_Click(object sender, RoutedEventArgs e) => OnPrevPivot?.Invoke();
        private void NextPivot_Click(object sender, RoutedEventArgs e) => OnNextPivot?.Invoke();
        /// <summary>
        /// Shows a counter such as 2 / 5 for current 2 and total 5, and clears the text when total
        /// is zero or negative.
        /// </summary>
        public void UpdateNavPosition(int current, int total)
        {
            if (TextNavPosition != null)
                TextNavPosition.Text = total > 0 ? $"{current} / {total}" : "";
        }
        private void JoinTables_Click(object sender, RoutedEventArgs e) => OnJoinTablesClicked?.Invoke();
        /// <summary>
        /// Empties the generated SQL through the view model so the user can type a query from
        /// scratch; does nothing before a view model is bound.
        /// </summary>
        private void ClearSqlOverride_Click(object sender, RoutedEventArgs e)
        {
            // Clear the generated SQL — user writes their own from scratch
            _vm?.SetGeneratedSqlInternal(string.Empty);
        }
    }
}
