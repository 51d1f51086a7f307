using Xamarin.Forms;

namespace VELTAREX.CustomRenderer
{
    /// <summary>
    /// A small count badge: a coloured circle with the count in a Label on top.
    /// </summary>
    public class BadgeView : Grid
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(BadgeView), "0",
            propertyChanged: (bindable, oldValue, newValue) => ((BadgeView)bindable)._label.Text = (string)newValue);

        public static readonly BindableProperty BadgeColorProperty = BindableProperty.Create(nameof(BadgeColor), typeof(Color), typeof(BadgeView), Color.Red,
            propertyChanged: (bindable, oldValue, newValue) => ((BadgeView)bindable)._circle.Color = (Color)newValue);

        private readonly CircleView _circle;
        private readonly Label _label;

        public BadgeView()
        {
            HeightRequest = 18;
            WidthRequest = 18;
            HorizontalOptions = LayoutOptions.End;
            VerticalOptions = LayoutOptions.Start;
            _circle = new CircleView { CornerRadius = 9, Color = BadgeColor };
            _label = new Label { Text = Text, TextColor = Color.White, FontSize = 10, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
            Children.Add(_circle);
            Children.Add(_label);
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Color BadgeColor
        {
            get { return (Color)GetValue(BadgeColorProperty); }
            set { SetValue(BadgeColorProperty, value); }
        }
    }
}
