using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MobileConnect.Tests
{
    /// <summary>
    /// Answers the modal windows that the code under test opens: a WinForms timer made on the
    /// test's thread ticks inside their modal loops and hands each form shown on that thread, once,
    /// to the answer.
    /// </summary>
    class Dialogs : IDisposable
    {
        readonly Timer timer = new Timer { Interval = 100 };
        readonly HashSet<Form> answered = new HashSet<Form>();
        /// <summary>The message (or the text of the controls) of each form answered, in order.</summary>
        public readonly List<string> Shown = new List<string>();

        public Dialogs(Action<Form> answer)
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.InvokeRequired || !form.Visible || !form.Modal || !answered.Add(form))
                        continue;
                    Shown.Add(Message(form));
                    try { answer(form); }
                    catch (Exception ex) { Shown.Add("unanswered: " + ex.Message); form.Close(); }
                }
            };
            timer.Start();
        }

        /// <summary>A message box's text, or the text of a form's controls.</summary>
        public static string Message(Form form)
        {
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text != null)
                return (string)text.GetValue(form);
            return string.Join("\n", All(form).Select(c => c.Text).Where(t => t != ""));
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child))
                    yield return inner;
            }
        }

        public static T Find<T>(Form form, string text = null) where T : Control
        {
            return All(form).OfType<T>().First(c => text == null || c.Text == text);
        }

        /// <summary>Clicks a button once the answer has returned, so a dialog it opens is answered too.</summary>
        public static void Press(Form form, string button)
        {
            Button target = Find<Button>(form, button);
            form.BeginInvoke((Action)target.PerformClick);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
