using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GitHammer.Util;

namespace GitHammer
{
    /// <summary>
    /// Interaction logic for LanguageSelector.xaml
    /// </summary>
    public partial class LanguageSelector : Window
    {
        /// <summary>
        /// This holds the last clicked language button, so hover handlers can restore its Pressed
        /// look. It is null until the first click.
        /// </summary>
        private Button lastPressedButton;

        public LanguageSelector()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A null or blank stored language leaves every button unhighlighted.
            if (!string.IsNullOrWhiteSpace(Settings.UserSettings?.Language))
            {
                // Map the language code to the corresponding button
                string languageCode = Settings.UserSettings.Language.ToLowerInvariant();
                Button buttonToPress = null;

                // Matching uses the lowercased code, so a stored "pl-PL" or "zh-CN" matches
                // "pl-pl" or "zh-cn". Any unknown code highlights English.
                switch (languageCode)
                {
                    case "en":
                        buttonToPress = BtnEnglish;
                        break;
                    case "fr":
                        buttonToPress = BtnFrench;
                        break;
                    case "ca":
                        buttonToPress = BtnCatalan;
                        break;
                    case "pl-pl":
                        buttonToPress = BtnPolish;
                        break;
                    case "zh-cn":
                        buttonToPress = BtnChinese;
                        break;
                    case "de":
                        buttonToPress = BtnGerman;
                        break;
                    default:
                        buttonToPress = BtnEnglish;
                        break;
                }

                // Set the pressed state if the button is found
                if (buttonToPress != null)
                {
                    SetButtonPressedState(buttonToPress);
                }
            }
        }

        private void SetButtonPressedState(Button button)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Apply the "Pressed" visual state logic
                VisualStateManager.GoToState(button, "Pressed", true);
                // The second call without transitions puts the button in the Pressed state at once
                // rather than after an animation.
                VisualStateManager.GoToState(button, "Pressed", false);

                // The yellow border marks the language that was stored when the dialog opened.
                button.BorderBrush = new SolidColorBrush(Colors.Yellow);
            });
        }

        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button clickedButton)
            {
                string selectedLanguage;

                // Get the button content (which will be the language code for display)
                string buttonContent = clickedButton.Content.ToString().ToLower();  // Ensure lowercase for comparison

                // The mapping is keyed on the button's visible Content text, so renaming a
                // button's Content in XAML sends that button to the English default.
                switch (buttonContent)
                {
                    case "english":  // Check if the button is for English
                        selectedLanguage = "en";  // Set language code to "en"
                        break;
                    case "french":  // Check if the button is for French
                        selectedLanguage = "fr";  // Set language code to "fr"
                        break;
                    case "catalan":  // Check if the button is for Catalan
                        selectedLanguage = "ca";  // Set language code to "ca"
                        break;
                    case "polish":  // Check if the button is for Polish
                        // Polish and Chinese use region-qualified codes, while the others use bare
                        // codes. OnLoaded compares these in lowercase.
                        selectedLanguage = "pl-PL";  // Set language code to "pl-PL"
                        break;
                    case "chinese":  // Check if the button is for Chinese
                        selectedLanguage = "zh-CN"; // Set language code to "zh-CN"
                        break;
                    case "german":  // Check if the button is for German
                        selectedLanguage = "de";  // Set language code to "de"
                        break;
                    default:
                        selectedLanguage = "en";  // Default to English if no match
                        break;
                }

                // Set the new language using LanguageUtil
                LanguageUtil.SetLanguage(selectedLanguage);  // Pass the language code (e.g., "en", "fr")

                // Update the settings
                if (Settings.UserSettings != null)
                {
                    Settings.UserSettings.Language = selectedLanguage;

                    // Save the settings if they are configured to be saved
                    if (Settings.UserSettings.SaveLanguage)
                    {
                        // The flag is cleared before Save, so the saved settings hold SaveLanguage
                        // as false. Saving happens only while the flag is true.
                        Settings.UserSettings.SaveLanguage = false;  // Reset the flag
                        Settings.UserSettings.Save();  // Save the settings
                    }
                }

                // This is set on every click, whether or not UserSettings exists.
                Settings.Language = selectedLanguage;
            }
        }

        /// <summary>
        /// All six language buttons share this handler through their XAML Click binding.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var clickedButton = (Button)sender;

            // Update the pressed state for the clicked button
            if (lastPressedButton != null && lastPressedButton != clickedButton)
            {
                VisualStateManager.GoToState(lastPressedButton, "Normal", false);
            }

            lastPressedButton = clickedButton;
            VisualStateManager.GoToState(clickedButton, "Pressed", false);

            // Trigger the language change logic
            LanguageButton_Click(sender, e);
        }

        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            var button = sender as Button;

            // The selected button keeps its Pressed look after the pointer leaves, and the others
            // go back to Normal.
            if (button == lastPressedButton)
            {
                VisualStateManager.GoToState(button, "Pressed", true);
            }
            else
            {
                VisualStateManager.GoToState(button, "Normal", true);
            }
        }

        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            var button = sender as Button;

            // The MouseOver look is shown unless the selected button is still being held down.
            if (button == lastPressedButton && button.IsPressed)
            {
                VisualStateManager.GoToState(button, "Pressed", true);
            }
            else
            {
                VisualStateManager.GoToState(button, "MouseOver", true);
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // The OK button is IsDefault, so Enter also closes the dialog with a true result.
            DialogResult = true;
            Close();
        }
    }
}
