// Stands in for the Hardcodet WPF NotifyIcon library (Hardcodet.NotifyIcon.Wpf), which no package
// registry serves. Only the members Beet uses: a WPF element whose tray icon, tooltip, menu and
// balloons are shown by Windows Forms' NotifyIcon.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// A tray icon declared in XAML. It is in the tray once it has an icon, until Dispose; its
    /// ContextMenu opens on a right click.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        /// <summary>
        /// The longest tooltip NotifyIcon accepts.
        /// </summary>
        private const int MaxToolTipLength = 63;

        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            "IconSource", typeof(ImageSource), typeof(TaskbarIcon),
            new FrameworkPropertyMetadata(null, (d, e) => ((TaskbarIcon) d).SetIcon((ImageSource) e.NewValue)));

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            "ToolTipText", typeof(string), typeof(TaskbarIcon),
            new FrameworkPropertyMetadata(null, (d, e) => ((TaskbarIcon) d).SetText((string) e.NewValue)));

        /// <summary>
        /// The icon a custom balloon (and, inherited, its children) belongs to. This icon shows no
        /// custom balloon, so nothing here sets it.
        /// </summary>
        public static readonly DependencyProperty ParentTaskbarIconProperty = DependencyProperty.RegisterAttached(
            "ParentTaskbarIcon", typeof(TaskbarIcon), typeof(TaskbarIcon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly RoutedEvent TrayBalloonTipClickedEvent = EventManager.RegisterRoutedEvent(
            "TrayBalloonTipClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        /// <summary>
        /// Meant for a custom balloon as it is shown and as it is about to close (a balloon that
        /// handles BalloonClosing closes itself). This icon shows no custom balloon, so it raises
        /// neither; they are here for balloons that listen to them.
        /// </summary>
        public static readonly RoutedEvent BalloonShowingEvent = EventManager.RegisterRoutedEvent(
            "BalloonShowing", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly RoutedEvent BalloonClosingEvent = EventManager.RegisterRoutedEvent(
            "BalloonClosing", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        private Forms.NotifyIcon notifyIcon;

        public TaskbarIcon()
        {
            CreateNotifyIcon(null, "");
        }

        public ImageSource IconSource
        {
            get { return (ImageSource) GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        /// <summary>
        /// Shown by Windows cut to its first 63 characters.
        /// </summary>
        public string ToolTipText
        {
            get { return (string) GetValue(ToolTipTextProperty); }
            set { SetValue(ToolTipTextProperty, value); }
        }

        /// <summary>
        /// Raised when the user clicks a balloon shown by ShowBalloonTip.
        /// </summary>
        public event RoutedEventHandler TrayBalloonTipClicked
        {
            add { AddHandler(TrayBalloonTipClickedEvent, value); }
            remove { RemoveHandler(TrayBalloonTipClickedEvent, value); }
        }

        public static TaskbarIcon GetParentTaskbarIcon(DependencyObject element)
        {
            return (TaskbarIcon) element.GetValue(ParentTaskbarIconProperty);
        }

        public static void AddBalloonClosingHandler(DependencyObject element, RoutedEventHandler handler)
        {
            ((UIElement) element).AddHandler(BalloonClosingEvent, handler);
        }

        /// <summary>
        /// Shows a Windows balloon. NotifyIcon offers only the standard balloon icons, so the
        /// given icon is not shown and the balloon carries none of its own.
        /// </summary>
        public void ShowBalloonTip(string title, string message, Icon icon)
        {
            // Windows ignores the timeout since Vista and applies its own.
            notifyIcon.ShowBalloonTip(10000, title, message, Forms.ToolTipIcon.None);
        }

        /// <summary>
        /// This icon shows only Windows' balloons, never a custom one, so there is no custom
        /// balloon to close.
        /// </summary>
        public void CloseBalloon()
        {
        }

        /// <summary>
        /// No custom balloon is shown (see CloseBalloon), so there is no close timer to reset.
        /// </summary>
        public void ResetBalloonCloseTimer()
        {
        }

        /// <summary>
        /// NotifyIcon keeps its own hidden message window and adds itself again when Explorer
        /// restarts, so the icon counts as valid while it is shown.
        /// </summary>
        public bool IsMessageWindowValid()
        {
            return notifyIcon.Visible;
        }

        /// <summary>
        /// Replaces the NotifyIcon, and so its message window, by a new one with the same icon,
        /// tooltip and handlers.
        /// </summary>
        public void RecreateMessageWindow()
        {
            Icon icon = notifyIcon.Icon;
            string text = notifyIcon.Text;
            notifyIcon.Dispose();
            CreateNotifyIcon(icon, text);
        }

        /// <summary>
        /// Removes the icon from the tray.
        /// </summary>
        public void Dispose()
        {
            notifyIcon.Dispose();
        }

        private void CreateNotifyIcon(Icon icon, string text)
        {
            notifyIcon = new Forms.NotifyIcon { Icon = icon, Text = text, Visible = true };
            notifyIcon.MouseUp += OnMouseUp;
            notifyIcon.BalloonTipClicked += (sender, e) => RaiseEvent(new RoutedEventArgs(TrayBalloonTipClickedEvent));
        }

        /// <summary>
        /// The image must come from a resource Uri (as a path bound to IconSource does): a
        /// BitmapFrame or BitmapImage made from a Uri gives that Uri as its text, and the resource
        /// is read back as an .ico. The replaced icon is disposed.
        /// </summary>
        private void SetIcon(ImageSource source)
        {
            Icon icon = null;
            if (source != null)
            {
                Uri uri = new Uri(source.ToString(), UriKind.RelativeOrAbsolute);
                using (Stream stream = Application.GetResourceStream(uri).Stream)
                {
                    icon = new Icon(stream);
                }
            }
            Icon old = notifyIcon.Icon;
            notifyIcon.Icon = icon;
            if (old != null)
            {
                old.Dispose();
            }
        }

        private void SetText(string text)
        {
            text = text ?? "";
            notifyIcon.Text = text.Length > MaxToolTipLength ? text.Substring(0, MaxToolTipLength) : text;
        }

        private void OnMouseUp(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Right)
            {
                return;
            }
            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
            // A menu opened from the tray closes on a click elsewhere only if its window is in
            // front. The popup's window exists once IsOpen is set.
            SetForegroundWindow(((HwndSource) PresentationSource.FromVisual(ContextMenu)).Handle);
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
