/*
 * Builds a dark-themed activation page entirely in code and drives license activation through an
 * ActivationClient. The activate button and the Enter key call ActivateAsync with the typed key,
 * while the retry button calls EnsureActivatedAsync without using the key box. Both paths share
 * one VerifyAsync routine, guarded by IsBusy, which reports progress and errors in a single
 * message line. It calls onSuccess only when the returned status is Activated. The update button
 * just forwards to onCheckUpdates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ActivationMarkup;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Activation;

internal sealed class ActivationPage : Page
{
    /// <summary>
    /// True for the whole of a verification call, so repeated clicks or Enter presses cannot start
    /// overlapping requests.
    /// </summary>
    internal bool IsBusy { get; private set; }
    public ActivationPage(ActivationClient service, string message, Action onSuccess, Action onCheckUpdates, CancellationToken ct)
    {
        RequestedTheme = ElementTheme.Dark;
                Background = GetBrush("WorkspaceBrush");
        var keyInput = new TextBox { Header = "云端卡密", PlaceholderText = "粘贴发行方提供的卡密", MaxLength = 100 };
        var activateButton = new Button { Content = "激活软件", MinHeight = 42, HorizontalAlignment = HorizontalAlignment.Right, Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        var retryButton = new Button { Content = "重试联网验证" };
        var updateButton = new Button { Content = "检查更新" };
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        buttonRow.Children.Add(retryButton);
        buttonRow.Children.Add(updateButton);
        buttonRow.Children.Add(activateButton);
        var messageText = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = GetBrush("MutedBrush") };
        // A polite live setting lets screen readers announce status changes without interrupting
        // the user.
        AutomationProperties.SetLiveSetting(messageText, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        void ShowMessage(string text, bool isError)
        {
            messageText.Text = text;
            messageText.Foreground = GetBrush(isError ? "ErrorBrush" : "MutedBrush");
        }
        async Task VerifyAsync(bool forceRefresh)
        {
            // IsBusy is set before the first await, so a second trigger that arrives while a
            // request is pending returns here at once.
            if (IsBusy) return;
            IsBusy = true;
            ShowMessage(forceRefresh ? "正在保存付费授权并校验签名..." : "正在激活并校验签名...", false);
            // Exceptions from the client become error text, because the async event handlers have
            // no caller to observe them; finally clears IsBusy on every path.
            try
            {
                var license = forceRefresh ? await service.EnsureActivatedAsync(ct) : await service.ActivateAsync(keyInput.Text, ct);
                if (license.Status == ActivationStatus.Activated) onSuccess(); else ShowMessage(license.Message, true);
            }
            catch (Exception ex) { ShowMessage(ex.Message, true); }
            finally { IsBusy = false; }
        }
        activateButton.Click += async (_, _) => await VerifyAsync(false);
        retryButton.Click += async (_, _) => await VerifyAsync(true);
        updateButton.Click += (_, _) => onCheckUpdates();
        // Enter is marked handled before awaiting, so the key press is not processed further by
        // the text box.
        keyInput.KeyDown += async (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; await VerifyAsync(false); } };
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = "激活视频工作台", FontSize = 28 });
        panel.Children.Add(keyInput);
        panel.Children.Add(messageText);
        panel.Children.Add(buttonRow);
        Content = new ScrollViewer { Content = new Border { MaxWidth = 540, Padding = new Thickness(28), Margin = new Thickness(24), CornerRadius = new CornerRadius(14), Background = GetBrush("SurfaceBrush"), BorderBrush = GetBrush("StrokeBrush"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, Child = panel }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
        /// <summary>
        /// Brushes come from application-wide resources, so each key used here must be defined
        /// there as a Brush for the cast to succeed.
        /// </summary>
        static Brush GetBrush(string key) => (Brush)Application.Current.Resources[key];
}
