/*
 * Helpers that let tests drive WinForms code without a person: closing the message boxes an action
 * raises, reading a private field, raising a button's click, and finding a button by its text. The
 * assembly attribute turns off xUnit's parallel runs, so tests in this assembly run one at a time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrineRo.Tests
{
    /// <summary>Closes the message boxes an action shows, as a user pressing OK would, and returns their texts.</summary>
    static class WinForms
    {
        internal static string[] CloseMessageBoxes(Action action)
        {
            var texts = new System.Collections.Generic.List<string>();
            // A Windows Forms timer ticks through the message loop of the calling thread, so boxes
            // are only closed while the action is pumping messages, for example inside a modal
            // box's own loop.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (_, _) =>
                {
                    // The form type is matched by name, and ToArray takes a copy first because
                    // closing a box changes Application.OpenForms.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                    {
                        // The box's private "msgbox_text" field holds the message when present;
                        // otherwise the form's caption is recorded instead.
                        texts.Add(box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string ?? box.Text);
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return texts.ToArray();
        }

        /// <summary>
        /// A missing field throws a NullReferenceException, and a field of another type throws an
        /// InvalidCastException.
        /// </summary>
        internal static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        internal static void Click(Button button) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });

        /// <summary>
        /// Depth-first search in control order: a child that is a Button with the same text is
        /// returned, otherwise its own children are searched, and the result is null when nothing
        /// matches.
        /// </summary>
        internal static Button Button(Control parent, string text) =>
            parent.Controls.Cast<Control>().Select(c => c as Button != null && c.Text == text ? (Button)c : Button(c, text)).FirstOrDefault(b => b != null);
    }
}
