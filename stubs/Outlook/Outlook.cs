// Stand-in for Outlook (Microsoft.Office.Interop.Outlook, the program behind it): the members the add-in calls.
// A mail is recorded as an .eml file: Send() puts it in the folder "Outbox", Save() in "Drafts", both under
// %OUTLOOK_STANDIN_DIR% (default: <local application data>/XLRater/Outlook). The mail's Word editor finds text
// in the body and pastes what an Office stand-in put on the process's clipboard (AppDomain data "Office.Clipboard").
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }

    public class Application
    {
        public object CreateItem(OlItemType ItemType) => new MailItem();

        public NameSpace GetNamespace(string Type) => new NameSpace(Type);
    }

    public class NameSpace
    {
        internal NameSpace(string type) { Type = type; }

        public string Type { get; }

        /// <summary>
        /// Logon does nothing in this stub, whatever profile or password is passed, unlike Outlook,
        /// which logs on to the given profile.
        /// </summary>
        public void Logon(object Profile = null, object Password = null, object ShowDialog = null, object NewSession = null)
        {
        }
    }

    public class MailItem
    {
        private string _body = "";
        private bool _isHtml;

        public MailItem() { Attachments = new Attachments(); }

        public string To { get; set; }
        public string CC { get; set; }
        public string BCC { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Body and HTMLBody share one string, so after HTMLBody is set, Body returns the HTML
        /// markup itself, unlike Outlook, which gives a plain-text version of the HTML.
        /// </summary>
        public string Body { get => _body; set { _body = value ?? ""; _isHtml = false; } }
        public string HTMLBody { get => _body; set { _body = value ?? ""; _isHtml = true; } }
        public Attachments Attachments { get; }
        public bool Sent { get; private set; }

        public Inspector GetInspector => new Inspector(this);

        /// <summary>
        /// Display shows no window in this stub, unlike Outlook, which opens the mail in an
        /// inspector window.
        /// </summary>
        public void Display(object Modal = null)
        {
        }

        public void Send()
        {
            Record("Outbox");
            Sent = true;
        }

        public void Save() => Record("Drafts");

        internal string Text { get => _body; set => _body = value; }

        private void Record(string folder)
        {
            string root = Environment.GetEnvironmentVariable("OUTLOOK_STANDIN_DIR");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XLRater", "Outlook");
            string dir = Path.Combine(root, folder);
            Directory.CreateDirectory(dir);

            var mail = new StringBuilder();
            mail.AppendLine("To: " + To);
            if (!string.IsNullOrEmpty(CC)) mail.AppendLine("Cc: " + CC);
            if (!string.IsNullOrEmpty(BCC)) mail.AppendLine("Bcc: " + BCC);
            mail.AppendLine("Subject: " + Subject);
            mail.AppendLine("Date: " + DateTime.Now.ToString("R"));
            foreach (var attachment in Attachments.Items) mail.AppendLine("X-Attachment: " + attachment);
            mail.AppendLine("Content-Type: " + (_isHtml ? "text/html" : "text/plain") + "; charset=utf-8");
            mail.AppendLine();
            mail.AppendLine(_body);
            File.WriteAllText(Path.Combine(dir, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.eml"), mail.ToString());
        }
    }

    public class Attachments
    {
        internal readonly List<string> Items = new List<string>();

        public int Count => Items.Count;

        public object Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            string path = Source.ToString();
            if (!File.Exists(path)) throw new FileNotFoundException("Cannot find this file. Verify the path and file name are correct.", path);
            Items.Add(path);
            return path;
        }
    }

    public class Inspector
    {
        internal Inspector(MailItem mail) { WordEditor = new WordDocument(mail); }

        /// <summary>The mail's Word document (late-bound in Office).</summary>
        public dynamic WordEditor { get; }
    }

    /// <summary>The part of Word's Document that the mail editor is used through.</summary>
    public class WordDocument
    {
        internal WordDocument(MailItem mail) { Mail = mail; }

        internal MailItem Mail { get; }
        public WordCharacters Characters => new WordCharacters(Mail.Text.Length);

        public WordRange Range(object Start = null, object End = null) =>
            new WordRange(this, Convert.ToInt32(Start ?? 0), Convert.ToInt32(End ?? Mail.Text.Length));
    }

    public class WordCharacters
    {
        internal WordCharacters(int count) { Count = count; }

        public int Count { get; }
    }

    public class WordRange
    {
        private readonly WordDocument _doc;

        internal WordRange(WordDocument doc, int start, int end)
        {
            _doc = doc;
            Start = start;
            End = end;
            Find = new WordFind(this);
        }

        public int Start { get; internal set; }
        public int End { get; internal set; }
        public WordFind Find { get; }
        internal string DocumentText => _doc.Mail.Text;

        /// <summary>
        /// Select does nothing here, unlike Word, which makes the range the selection.
        /// </summary>
        public void Select()
        {
        }

        /// <summary>Replaces the range with the clipboard's content.</summary>
        public void Paste()
        {
            object clip = AppDomain.CurrentDomain.GetData("Office.Clipboard");
            if (clip == null) throw new InvalidOperationException("The clipboard is empty.");
            string text = _doc.Mail.Text;
            _doc.Mail.Text = text.Substring(0, Start) + clip + text.Substring(End);
            End = Start + clip.ToString().Length;
        }
    }

    public class WordFind
    {
        private readonly WordRange _range;

        internal WordFind(WordRange range) { _range = range; }

        public bool Found { get; private set; }

        /// <summary>Finds the text inside the range; when found, the range becomes the found text.</summary>
        public bool Execute(object FindText = null, object MatchCase = null, object MatchWholeWord = null,
            object MatchWildcards = null, object MatchSoundsLike = null, object MatchAllWordForms = null,
            object Forward = null, object Wrap = null, object Format = null, object ReplaceWith = null,
            object Replace = null)
        {
            // Every option but FindText is ignored and the match is always ordinal and
            // case-sensitive, unlike Word, which honours MatchCase, MatchWholeWord, Wrap and
            // ReplaceWith.
            string what = FindText?.ToString() ?? "";
            string text = _range.DocumentText;
            // the mail's HTML shows "&lt;image&gt;" as "<image>"
            int at = text.IndexOf(what, _range.Start, Math.Max(0, _range.End - _range.Start), StringComparison.Ordinal);
            int length = what.Length;
            if (at < 0)
            {
                string html = what.Replace("<", "&lt;").Replace(">", "&gt;");
                at = text.IndexOf(html, _range.Start, Math.Max(0, _range.End - _range.Start), StringComparison.Ordinal);
                length = html.Length;
            }
            Found = at >= 0 && what.Length > 0;
            if (Found)
            {
                _range.Start = at;
                _range.End = at + length;
            }
            return Found;
        }
    }
}
