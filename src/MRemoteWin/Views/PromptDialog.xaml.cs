using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MRemoteWin.Views
{
    /// <summary>Which answer control a prompt shows.</summary>
    public enum PromptInput { None, Text, Password }

    /// <summary>An optional leading symbol alongside the heading.</summary>
    public enum PromptIcon { None, Warning }

    /// <summary>
    /// The modal question shown through <see cref="CardHost"/> — a heading,
    /// an optional body, an optional answer control, and one button per
    /// choice (a single button is an acknowledgement). Enter chooses the
    /// first button; with more than one button, Esc chooses the last (the
    /// decline or cancel).
    /// </summary>
    public partial class PromptDialog : AppWindow
    {
        /// <summary>
        /// Stays -1 when the window closes without a button click: its ✕, or Escape on a
        /// single-button prompt.
        /// </summary>
        private int _choice = -1;

        private PromptDialog() => InitializeComponent();

        /// <summary>
        /// Show the card modal on the card host and return the chosen
        /// button's index (<c>-1</c> for the window's ✕) and the answer
        /// control's text.
        /// </summary>
        public static (int Button, string Input) Show(
            Window? owner,
            string heading,
            string body,
            IReadOnlyList<string> buttons,
            PromptInput input = PromptInput.None,
            string initial = "",
            string? error = null,
            PromptIcon icon = PromptIcon.None)
        {
            var dialog = new PromptDialog { Title = heading };

            if (icon == PromptIcon.Warning)
            {
                dialog.IconBox.Visibility = Visibility.Visible;
                dialog.IconBox.SetResourceReference(Border.BackgroundProperty, "ConnectingBrush");
                dialog.IconGlyph.Text = "\uE7BA"; // Warning
            }

            dialog.Heading.Text = heading;
            dialog.Body.Text = body;
            // An empty body is collapsed so it leaves no blank gap under the heading.
            dialog.Body.Visibility = body.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // A null or empty error leaves the error line hidden.
            if (error is not null && error.Length > 0)
            {
                dialog.ErrorText.Text = error;
                dialog.ErrorText.Visibility = Visibility.Visible;
            }

            switch (input)
            {
                case PromptInput.Text:
                    dialog.TextField.Text = initial;
                    dialog.TextField.Visibility = Visibility.Visible;
                    // Focus is moved once the window has loaded, since controls cannot take
                    // keyboard focus before then. The initial text is selected so typing replaces
                    // it.
                    dialog.Loaded += (_, _) =>
                    {
                        dialog.TextField.Focus();
                        dialog.TextField.SelectAll();
                    };
                    break;

                case PromptInput.Password:
                    dialog.PasswordInput.Visibility = Visibility.Visible;
                    dialog.Loaded += (_, _) => dialog.PasswordInput.Focus();
                    break;
            }

            for (var i = 0; i < buttons.Count; i++)
            {
                // A for loop has one shared variable, so each click handler captures its own copy
                // of the index.
                var index = i;
                // The first button is primary and the default (Enter). The last is the cancel
                // button (Esc) only when there are several, so a lone acknowledgement is not also
                // the cancel.
                var button = new Wpf.Ui.Controls.Button
                {
                    Content = buttons[i],
                    MinWidth = 104,
                    Height = 32,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(4, 0, 4, 0),
                    Appearance = i == 0
                        ? Wpf.Ui.Controls.ControlAppearance.Primary
                        : Wpf.Ui.Controls.ControlAppearance.Secondary,
                    IsDefault = i == 0,
                    IsCancel = buttons.Count > 1 && i == buttons.Count - 1,
                };
                button.Click += (_, _) =>
                {
                    dialog._choice = index;
                    // Setting DialogResult closes the modal card; the chosen index is read after
                    // CardHost.Show returns.
                    dialog.DialogResult = true;
                };
                dialog.Buttons.Children.Add(button);
            }

            CardHost.Show(dialog, owner);
            // The answer comes from whichever control was shown. With no answer control this is
            // the text field's unedited content.
            return (dialog._choice, input == PromptInput.Password
                ? dialog.PasswordInput.Password
                : dialog.TextField.Text);
        }
    }
}
