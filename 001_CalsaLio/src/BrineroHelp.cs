/*
 * Opens help for the topic under the user's attention when F1 is pressed. Initialize hooks ribbon
 * tooltip open and close, the host's PreTranslateMessage and WPF input preprocessing; both key
 * paths feed HandleF1, so F1 is caught whether it arrives as a Win32 message or as WPF input. The
 * topic comes first from DialogTopic, then from a visible button registered through Attach that is
 * hovered or focused, then from the open ribbon tooltip. Showing is deferred through the
 * dispatcher, and one help window at most is kept open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CalsaLio
{
    internal static class BrineroHelp
    {
        /// <summary>
        /// Weak references let registered buttons be garbage collected; dead entries are pruned in
        /// ActiveTopic.
        /// </summary>
        private static readonly List<WeakReference> cards = new List<WeakReference>();
        private static string ribbonTopic;
        private static bool initialized;
        private static bool queued;
        /// <summary>
        /// Set when an F1 key-down is claimed, so that its repeats and the matching key-up are
        /// swallowed too.
        /// </summary>
        private static bool ownsF1;
        private static HelpWindow window;
        private static string windowTopic;
        /// <summary>
        /// When set, this topic overrides all others, and queued help opens modally.
        /// </summary>
        internal static string DialogTopic;

        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            Autodesk.Windows.ComponentManager.ToolTipOpened += OnToolTipOpened;
            Autodesk.Windows.ComponentManager.ToolTipClosed += OnToolTipClosed;
            Application.PreTranslateMessage += OnMessage;
            System.Windows.Input.InputManager.Current.PreProcessInput += OnInput;
        }
        internal static void Terminate()
        {
            if (!initialized) return;
            Autodesk.Windows.ComponentManager.ToolTipOpened -= OnToolTipOpened;
            Autodesk.Windows.ComponentManager.ToolTipClosed -= OnToolTipClosed;
            Application.PreTranslateMessage -= OnMessage;
            System.Windows.Input.InputManager.Current.PreProcessInput -= OnInput;
            initialized = false;
            ownsF1 = false;
            ribbonTopic = null;
            DialogTopic = null;
            cards.Clear();
            if (window != null) window.Close();
        }
        private static void OnToolTipOpened(object sender, EventArgs args)
        {
            var e = args as Autodesk.Windows.RibbonItemToolTipEventArgs;
            string id = e != null && e.Item != null ? e.Item.Id : null;
            // Only ribbon items whose ids start with BRINERO_HELP_ give a topic: "BRINERO_HELP_X"
            // yields "X". Any other tooltip clears the topic.
            ribbonTopic = id != null && id.StartsWith("BRINERO_HELP_", StringComparison.Ordinal) ? id.Substring("BRINERO_HELP_".Length) : null;
        }
        private static void OnToolTipClosed(object sender, EventArgs args) { ribbonTopic = null; }
        private static string ActiveTopic()
        {
            if (!string.IsNullOrEmpty(DialogTopic)) return DialogTopic;
            string topic = ribbonTopic;
            // The list is scanned from newest to oldest; the first live visible button under the
            // mouse or holding keyboard focus wins, and if none matches the ribbon topic is kept.
            for (int i = cards.Count - 1; i >= 0; i--)
            {
                var button = cards[i].Target as Button;
                if (button == null) cards.RemoveAt(i);
                else if (button.IsVisible && (button.IsMouseOver || button.IsKeyboardFocusWithin))
                { topic = button.Tag as string; break; }
            }
            return topic;
        }
        private static bool HandleF1(bool down, bool repeat)
        {
            // On key-up, returns whether the press was claimed and clears the flag. For example,
            // press F1 over a card and the first key-down queues the topic, held repeats return
            // true without queueing, and the release returns true and resets.
            if (!down) { bool owned = ownsF1; ownsF1 = false; return owned; }
            if (ownsF1) return true;
            string topic = ActiveTopic();
            if (string.IsNullOrEmpty(topic)) return false;
            ownsF1 = true;
            if (!repeat) Queue(topic);
            return true;
        }
        private static void OnInput(object sender, PreProcessInputEventArgs args)
        {
            var key = args.StagingItem.Input as KeyEventArgs;
            if (key == null || key.Key != Key.F1) return;
            // Cancelling the staging item stops WPF from routing F1 any further once it is
            // claimed.
            if (key.RoutedEvent == Keyboard.PreviewKeyDownEvent)
            { if (HandleF1(true, key.IsRepeat)) { key.Handled = true; args.Cancel(); } }
            else if (key.RoutedEvent == Keyboard.PreviewKeyUpEvent && HandleF1(false, false))
            { key.Handled = true; args.Cancel(); }
        }
        private static void OnMessage(object sender, PreTranslateMessageEventArgs args)
        {
            int message = args.Message.message;
            // 0x100 and 0x101 are the Win32 key-down and key-up messages, and wParam 112 is the F1
            // virtual key; messages already handled elsewhere are ignored.
            if (args.Handled || (message != 0x100 && message != 0x101) || args.Message.wParam.ToInt64() != 112) return;
            // Bit 30 of lParam is set when the key was already down, which marks an auto-repeat.
            if (HandleF1(message == 0x100, (args.Message.lParam.ToInt64() & 0x40000000L) != 0)) args.Handled = true;
        }
        private static void Queue(string topic)
        {
            // The flag merges requests made before the dispatcher runs into one, and the first
            // request's topic is the one shown.
            if (queued) return; queued = true;
            // Re-checks initialized because Terminate may run between queueing and dispatch.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { queued = false; if (initialized) Show(topic, !string.IsNullOrEmpty(DialogTopic)); }));
        }
        internal static void Attach(Button button, string topic)
        {
            if (string.IsNullOrEmpty(topic)) return;
            button.Tag = topic;
            cards.Add(new WeakReference(button));
            button.ToolTip = (button.ToolTip ?? "") + UiLanguage.Text("\nF1: Brinero Help", "\nF1: Hướng dẫn Brinero");
            var help = new MenuItem { Header = UiLanguage.Text("Help · F1", "Hướng dẫn · F1") };
            // The context-menu path opens help directly and modelessly, without going through
            // Queue.
            help.Click += (sender, args) => Show(topic);
            var menu = new ContextMenu();
            menu.Items.Add(help);
            button.ContextMenu = menu;
        }
        internal static void Show(string topic, bool modal = false)
        {
            try
            {
                if (window != null)
                {
                    // The same topic just reactivates the open window; a different topic closes it
                    // and opens a new one.
                    if (windowTopic == topic) { window.Activate(); return; }
                    window.Close();
                }
                string root = Path.Combine(Path.GetDirectoryName(typeof(BrineroHelp).Assembly.Location), "Help");
                var document = HelpDocument.Load(root, topic);
                windowTopic = topic;
                window = new HelpWindow(document, UiLanguage.Vietnamese);
                window.Closed += (sender, args) => { window = null; };
                if (modal) Application.ShowModalWindow(window); else Application.ShowModelessWindow(window);
            }
            catch (Exception ex) { window = null; Plugin.Message("Help: " + ex.Message); }
        }
    }
}
