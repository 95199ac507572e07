/*
 * Builds and runs a modal message window with a chosen button set, an optional icon, an optional
 * clickable link inside the message and an optional animated dot trail. The static Show overloads
 * and ShowBlocked construct the window, center it on the owner or the screen, block in ShowDialog
 * and then return Result. The Yes, No, OK and Cancel commands set Result and close the window
 * through DialogResult. The constructor ties those commands to the view by making the window its
 * own DataContext, and ParseSolretoHyperlink splits the message into text runs and links.
 * RelayCommand adapts a plain delegate to ICommand for those buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace FendeTor.Views.Dialogs
{
    public partial class CustomDialog : Window
    {
        /// <summary>
        /// Created and started only when the constructor gets loading = true, otherwise it stays
        /// null; it is stopped when the window closes.
        /// </summary>
        private readonly DispatcherTimer _ellipsisTimer;
        public string Message { get; set; }

        /// <summary>
        /// Defaults to No, so a dialog closed any way other than the four commands, such as the
        /// title bar close button, reports No.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.No;
                
        public CustomDialog(string title, string message, DialogButtonType buttonType, DialogIconType iconType, Window owner = null, string hyperlinkMatch = null, bool loading = false)
        {
            InitializeComponent();
                                    
            Owner = owner;
            Message = message;
            Title = title;
            // Bindings in the XAML resolve against this window, which is how the buttons reach the
            // command properties.
            this.DataContext = this; 
            SetDialogButtons(buttonType);
            SetDialogIcon(iconType);
            YesCommand = new RelayCommand(YesClicked);
            NoCommand = new RelayCommand(NoClicked);
            OKCommand = new RelayCommand(OKClicked);
            CancelCommand = new RelayCommand(CancelClicked);

            // Without an icon, the message gets its own margins in place of the ones set in XAML.
            if (iconType == DialogIconType.None)
            {
                msg.Margin = new Thickness(30, 32.5, 30, 32.5);
            }

            // The link branch runs only when both strings are non-empty and the match occurs in
            // the message; in every other case the message is shown as plain text.
            if (!string.IsNullOrEmpty(hyperlinkMatch) && !string.IsNullOrEmpty(message) && message.Contains(hyperlinkMatch))
            {
                msg.Inlines.Clear();
                foreach (var inline in ParseSolretoHyperlink(message, Hyperlink_RequestNavigate, hyperlinkMatch))
                {
                    msg.Inlines.Add(inline);
                }
            }
            else
            {
                msg.Text = message;
            }

            // An exact match on this key hides the normal message and shows one of three prebuilt
            // text blocks, chosen by UI culture prefix; a culture outside en, zh and ja shows none
            // of them.
            if (Message == "BootstrapperUpdateAvailablePage_DownloadNewInstallerButtonText")
            {
                msg.Visibility = Visibility.Hidden;

                if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
                {
                    enText.Visibility = Visibility.Visible;
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("zh"))
                {
                    zhText.Visibility = Visibility.Visible;
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("ja"))
                {
                    jaText.Visibility = Visibility.Visible;
                }
            }

            if (loading)
            {
                _ellipsisTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(1000) // Length between a ~ ~ ~ ~ ~ ~
                };
                
                _ellipsisTimer.Tick += (s, e) =>
                {
                    // The step runs 1, 2, 3, 4, 5, 0: from step 5 the next tick gives (5 + 1) % 6
                    // = 0, an empty trail, so with the 1000 ms interval a full cycle takes six
                    // seconds.
                    _ellipsisStep = (_ellipsisStep + 1) % 6; 
                    
                    // English cultures get the larger dot character; all other cultures get the
                    // smaller bullet.
                    if (!Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
                    {
                        Ellipsis = new string('•', _ellipsisStep);
                    }
                    else
                    {
                        Ellipsis = new string('●', _ellipsisStep);
                    }                   
                };

                _ellipsisTimer.Start();
                // Stopping on close keeps the ticks from writing to the text of a window that is
                // gone.
                Closed += (s, e) => _ellipsisTimer.Stop();
            }
        }
         
        private int _ellipsisStep = 0;
        private string _ellipsis = "";        
        public string Ellipsis
        {
            get => _ellipsis;
            set
            {
                if (_ellipsis != value)
                {
                    _ellipsis = value;
                    // Each change rebuilds the text as the stored message plus the current dots,
                    // so dots from earlier ticks never pile up.
                    msg.Text = Message + _ellipsis; // 动态更新消息文本
                }
            }
        }
        
        // Hyperlink
        public static IEnumerable<Inline> ParseSolretoHyperlink(string text, RequestNavigateEventHandler hyperlinkHandler, string matchString)
        {
            var inlines = new List<Inline>();

            // 转义输入字符串，防止正则表达式误解
            string escapedMatch = Regex.Escape(matchString);

            int lastIndex = 0;
            foreach (Match match in Regex.Matches(text, escapedMatch))
            {
                // 添加匹配项之前的普通文本
                if (match.Index > lastIndex)
                {
                    // Only non-empty gaps produce a run, so a match at position 0 or two matches
                    // back to back add no empty runs.
                    inlines.Add(new Run(text.Substring(lastIndex, match.Index - lastIndex)));
                }

                // 判断是否以 "http" 开头，自动决定协议
                string url = matchString.StartsWith("http") ? matchString : "https://" + matchString;

                // 添加超链接
                var hyperlink = new Hyperlink(new Run(url))
                {
                    NavigateUri = new Uri(url)
                };
                hyperlink.RequestNavigate += hyperlinkHandler;
                inlines.Add(hyperlink);

                // Moving past the match makes the next gap, and the trailing text, start right
                // after it.
                lastIndex = match.Index + match.Length;
            }

            // 添加剩余的普通文本
            if (lastIndex < text.Length)
            {
                inlines.Add(new Run(text.Substring(lastIndex)));
            }

            return inlines;
        }

        public static MessageBoxResult ShowBlocked(
            string message,
            string title = "",
            DialogButtonType buttonType = DialogButtonType.OK,
            DialogIconType iconType = DialogIconType.None,
            Window parent = null)
        {
            // ShowBlocked differs from Show only by revealing the FAQ button and by taking the
            // startup position from parent directly rather than from Owner.
            var dialog = new CustomDialog(title, message, buttonType, iconType, parent)
            {
                FaqButton = { Visibility = Visibility.Visible },
                WindowStartupLocation = parent != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            };

            // Blocks until the window closes; Result then holds the value set by the last command,
            // or the default No.
            dialog.ShowDialog();

            return dialog.Result;
        }

        private void FaqButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // Any failure to launch the page is caught and dropped, so the dialog keeps
                // running.
                Process.Start(new ProcessStartInfo("https://www.vendor.example/faq") { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        public static MessageBoxResult Show(string message)
        {
            // Each shorter overload passes no owner and fills what it lacks with an empty title,
            // OK and no icon, then hands off to the five-argument Show.
            return Show(null, message, string.Empty, DialogButtonType.OK, DialogIconType.None);
        }
        public static MessageBoxResult Show(string message, string title)
        {
            return Show(null, message, title, DialogButtonType.OK, DialogIconType.None);
        }

        public static MessageBoxResult Show(string message, string title, DialogButtonType buttonType)
        {
            return Show(null, message, title, buttonType, DialogIconType.None);
        }

        public static MessageBoxResult Show(string message, string title, DialogButtonType buttonType, DialogIconType iconType)
        {
            return Show(null, message, title, buttonType, iconType);
        }

        public static MessageBoxResult Show(Window parent, string message, string title, DialogButtonType buttonType, DialogIconType iconType)
        {
            var dialog = new CustomDialog(title, message, buttonType, iconType, parent);

            // Owner came from parent in the constructor, so this centers the dialog on the parent
            // whenever one was given.
            if (dialog.Owner != null)
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            dialog.ShowDialog();

            return dialog.Result;
        }

        private void SetDialogButtons(DialogButtonType buttonType)
        {
            // RecheckClose and RestartNowLater reuse the Yes and No buttons with relabeled
            // content. Callers therefore read Yes for Recheck or Restart now, and No for Close
            // installer or Restart later. A value not listed here leaves the visibilities set in
            // XAML.
            switch (buttonType)
            {
                case DialogButtonType.OK:
                    OkButton.Visibility = Visibility.Visible;
                    YesButton.Visibility = Visibility.Hidden;
                    NoButton.Visibility = Visibility.Hidden;
                    CancelButton.Visibility = Visibility.Hidden;
                    break;

                case DialogButtonType.YesNo:
                    OkButton.Visibility = Visibility.Hidden;
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Hidden;
                    break;
                case DialogButtonType.Cancel:
                    OkButton.Visibility = Visibility.Hidden;
                    YesButton.Visibility = Visibility.Hidden;
                    NoButton.Visibility = Visibility.Hidden;
                    CancelButton.Visibility = Visibility.Visible;
                    break;
                case DialogButtonType.RecheckClose:
                    OkButton.Visibility = Visibility.Hidden;
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Hidden;
                    YesButton.Content = i18n.Wizard_Recheck_Button;
                    NoButton.Content = i18n.Wizard_CloseInstaller_Button;
                    break;
                case DialogButtonType.RestartNowLater:
                    OkButton.Visibility = Visibility.Hidden;
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Hidden;
                    YesButton.Content = i18n.Wizard_RestartNow_Button;
                    NoButton.Content = i18n.Wizard_RestartLater_Button;
                    break;
            }
        }

        /// <summary>
        /// The pack URIs load images compiled into the FendeTor assembly. Any other value hides the
        /// icon.
        /// </summary>
        private void SetDialogIcon(DialogIconType iconType)
        {
            switch (iconType)
            {
                case DialogIconType.Information:
                    IconImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/FendeTor;component/Images/Information.png"));
                    break;
                case DialogIconType.Warning:
                    IconImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/FendeTor;component/Images/Warning.png"));
                    break;
                case DialogIconType.Error:
                    IconImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/FendeTor;component/Images/Error.png"));
                    break;
                case DialogIconType.Question:
                    IconImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/FendeTor;component/Images/Question.png"));
                    break;
                default:
                    IconImage.Visibility = Visibility.Hidden;
                    break;
            }
        }

        // Dialog Commands
        public System.Windows.Input.ICommand YesCommand { get; }
        public System.Windows.Input.ICommand NoCommand { get; }
        public System.Windows.Input.ICommand OKCommand { get; }
        public System.Windows.Input.ICommand CancelCommand { get; } 
        private void YesClicked()
        {
            Result = MessageBoxResult.Yes;
            // Setting DialogResult on a window opened with ShowDialog closes it, which lets the
            // ShowDialog call in Show return.
            DialogResult = true;
        }

        private void NoClicked()
        {
            Result = MessageBoxResult.No;
            DialogResult = false;
        }

        private void OKClicked()
        {
            Result = MessageBoxResult.OK;
            DialogResult = true;
        }

        private void CancelClicked() //close app
        {
            Result = MessageBoxResult.Cancel;
            DialogResult = false;
            // Besides closing the dialog, Cancel shuts down the whole application.
            Application.Current.Shutdown();
        }

        // Title Bar Moving
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so clicks with other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the URL to the system's default handler, and Handled stops the
            // hyperlink from trying to navigate on its own.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }

    /// <summary>
    /// Wraps an Action, with an optional enable predicate, as an ICommand for XAML buttons; the
    /// command parameter is ignored.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate, the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => _execute();

        public event EventHandler CanExecuteChanged
        {
            // Forwarding to RequerySuggested lets WPF re-query CanExecute by itself, for example
            // after input or focus changes.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
