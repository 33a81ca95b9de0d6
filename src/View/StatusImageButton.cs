/*
 * Shows an on/off flag through the visual states TurnOn and TurnOff. Each click flips the flag,
 * and any change to it, whether from a click or a binding, moves the button to the matching state.
 */
using System.Windows;

namespace CaptureMe.View
{
    public class StatusImageButton : ImageButton
    {
        public static readonly DependencyProperty IsTurnOnProperty = DependencyProperty.Register(nameof(IsTurnOn), typeof(bool),
                typeof(StatusImageButton), new PropertyMetadata(default(bool), OnIsTurnOnPropertyChanged));
        private static void OnIsTurnOnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is StatusImageButton statusImageButton)
            {
                statusImageButton.ChangeTurnOnState((bool)e.NewValue);
            }
        }

        public bool IsTurnOn
        {
            get { return (bool)GetValue(IsTurnOnProperty); }
            set { SetValue(IsTurnOnProperty, value); }
        }

        /// <summary>
        /// Visual states need the template's parts, so the state is applied again once the template
        /// exists. Without this, a value set before the template loaded would not show.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ChangeTurnOnState(IsTurnOn);
        }

        private void ChangeTurnOnState(bool isTurnOn)
        {
            VisualStateManager.GoToState(this, isTurnOn ? "TurnOn" : "TurnOff", false);
        }

        protected override void OnClick()
        {
            IsTurnOn = !IsTurnOn;
            base.OnClick();
        }
    }
}
