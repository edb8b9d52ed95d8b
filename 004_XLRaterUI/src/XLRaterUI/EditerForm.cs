/*
 * Shows the Editer window modally for a piece of text and returns the result. Update and Unload
 * work on the window and text held in static fields that Edit or GetMacroName set just before
 * showing it.
 */
using Xl = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using XLRaterUI;
using XLRaterUI.Utilities;

namespace XLRaterUI
{
    public static class EditerForm
    {
        #region Variables

        private static Editer _editer;
        private static string _updatedText;

        #endregion

        /// <summary>
        /// Returns the original text unless Update runs first. Closing the window any other way
        /// leaves _updatedText as the input.
        /// </summary>
        public static string Edit(string text)
        {
            _editer = new Editer();
            _updatedText = text;
            _editer.TextBoxEditer.Text = _updatedText;
            _editer.ShowDialog();
            return _updatedText;
        }

        /// <summary>
        /// Uses the same window with a different title and button caption. The text it returns
        /// follows the same rule as in Edit.
        /// </summary>
        public static string GetMacroName(string text)
        {
            _editer = new Editer();
            _editer.Title = "Enter macro Name";
            _editer.ButtonUpdate.Content = "Ok";
            _updatedText = text;
            _editer.TextBoxEditer.Text = _updatedText;
            _editer.ShowDialog();
            return _updatedText;
        }

        #region Public Methods

        /// <summary>
        /// The text must be copied before Unload closes the window.
        /// </summary>
        public static void Update()
        {
            _updatedText = _editer.TextBoxEditer.Text;
            Unload();
        }

        public static void Unload()
        {
            _editer.Hide();
            _editer.Close();
        }

        #endregion
    }
}
