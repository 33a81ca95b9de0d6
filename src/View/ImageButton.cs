/*
 * Lays out a horizontal panel of an image and a caption as the button's content. Each part is
 * bound to the button's own Image and Text dependency properties, so setting either one updates
 * what is shown, with no template needed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace CaptureMe.View
{
    /// <summary>
    /// A button that shows Image beside Text.
    /// </summary>
    public class ImageButton : Button
    {
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(nameof(Image), typeof(ImageSource),
                typeof(ImageButton), new PropertyMetadata(null));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string),
                typeof(ImageButton), new PropertyMetadata(null));

        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public ImageButton()
        {
            var image = new System.Windows.Controls.Image { MaxWidth = 48, MaxHeight = 48 };
            // Source = this binds to the button itself rather than to its DataContext, so the view
            // model set as data context does not redirect the path.
            image.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding(nameof(Image)) { Source = this });
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Text)) { Source = this });

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(image);
            panel.Children.Add(text);
            // Assigning Content anywhere else would replace this panel and leave Image and Text
            // with nothing to show.
            Content = panel;
        }
    }
}
