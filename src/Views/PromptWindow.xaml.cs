/*
 * Asks for one line of text in a modal dialog. Ask shows the window and returns the trimmed
 * answer, or null when the dialog is closed without OK.
 */
using System.Windows;
using System.Windows.Controls;

namespace ImportMediaPro.Views
{
    public partial class PromptWindow : Window
    {
        public PromptWindow(string title, string question, string initial = "", string? hint = null)
        {
            InitializeComponent();
            Title = title;
            Question.Text = question;
            Answer.Text = initial;
            Hint.Text = hint ?? "";
            Hint.Visibility = hint == null ? Visibility.Collapsed : Visibility.Visible;
            Loaded += (_, _) =>
            {
                Answer.Focus();
                Answer.SelectAll();
            };
        }

        /// <summary>
        /// Trimming makes an answer of only spaces count as empty.
        /// </summary>
        public string Value => Answer.Text.Trim();

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A blank answer keeps the dialog open. Setting DialogResult closes a window shown
            // with ShowDialog.
            if (Value.Length == 0) { Answer.Focus(); return; }
            DialogResult = true;
        }

        public static string? Ask(Window owner, string title, string question,
                                  string initial = "", string? hint = null)
        {
            var w = new PromptWindow(title, question, initial, hint) { Owner = owner };
            // Anything other than OK, such as closing the window, gives null.
            return w.ShowDialog() == true ? w.Value : null;
        }
    }
}
