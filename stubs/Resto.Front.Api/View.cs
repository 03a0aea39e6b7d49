// Stand-in for the POS front's API: its dialogs. TextViewManager answers each dialog with the next
// line of a TextReader and writes each prompt to a TextWriter, so a console or a test drives it.
using System.Collections.Generic;
using System.IO;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message, string okButtonText = "OK");
        void ShowErrorPopup(string message);
        bool ShowYesNoPopup(string title, string message);
        bool? ShowYesNoCancelPopup(string title, string message);
        bool ShowOkCancelPopup(string title, string message, string okButtonText = "OK", string cancelButtonText = "Отмена");
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
        IInputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings, string initialStringValue = null, string initialNumericValue = null);
        IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText = "", bool checkBarcode = false, int maxLength = 255);
    }

    /// <summary>
    /// Answers: "yes"/"ok" for yes or OK, anything else for no; an empty line cancels a yes/no/cancel
    /// popup, a chooser (giving -1) or an input dialog (giving null); a chooser takes the index. OK and
    /// error popups ask nothing: they are only written.
    /// </summary>
    public sealed class TextViewManager : IViewManager
    {
        private readonly TextReader answers;
        private readonly TextWriter prompts;

        public TextViewManager(TextReader answers, TextWriter prompts)
        {
            this.answers = answers;
            this.prompts = prompts;
        }

        private string Ask(string prompt)
        {
            prompts.WriteLine(prompt);
            var answer = answers.ReadLine();
            prompts.WriteLine("> " + answer);
            return string.IsNullOrEmpty(answer) ? null : answer.Trim();
        }

        private static bool IsYes(string answer) => answer == "yes" || answer == "ok";

        public void ShowOkPopup(string title, string message, string okButtonText = "OK") => prompts.WriteLine($"[{title}] {message}");

        public void ShowErrorPopup(string message) => prompts.WriteLine("[error] " + message);

        public bool ShowYesNoPopup(string title, string message) => IsYes(Ask($"[{title}] {message} (yes/no)"));

        public bool? ShowYesNoCancelPopup(string title, string message)
        {
            var answer = Ask($"[{title}] {message} (yes/no, empty to cancel)");
            return answer == null ? (bool?)null : IsYes(answer);
        }

        public bool ShowOkCancelPopup(string title, string message, string okButtonText = "OK", string cancelButtonText = "Отмена") =>
            IsYes(Ask($"[{title}] {message} (ok: {okButtonText} / {cancelButtonText})"));

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            for (var i = 0; i < items.Count; i++)
                title += $"\n  {i}: {items[i]}";
            return int.TryParse(Ask(title), out var index) && index >= 0 && index < items.Count ? index : -1;
        }

        public IInputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings, string initialStringValue = null, string initialNumericValue = null)
        {
            var answer = Ask($"[{title}] {subtitle}");
            if (answer == null)
                return null;
            return settings.EnablePhone ? new PhoneInputDialogResult(answer) : (IInputDialogResult)new StringInputDialogResult(answer);
        }

        public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText = "", bool checkBarcode = false, int maxLength = 255)
        {
            var answer = Ask(title);
            return answer == null ? null : new StringInputDialogResult(answer.Length > maxLength ? answer.Substring(0, maxLength) : answer);
        }
    }
}
