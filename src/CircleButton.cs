using Plugin.Iconize;
using Xamarin.Forms;

namespace SyraVan
{
    /// <summary>
    /// The round icon button; its Text is an icon key such as "fas-plus". Coloured as MyButton.
    /// </summary>
    public class CircleButton : IconButton
    {
        public static readonly BindableProperty IsPrimaryProperty = BindableProperty.Create(nameof(IsPrimary), typeof(bool), typeof(CircleButton), true, propertyChanged: recolor);
        public static readonly BindableProperty IsActiveProperty = BindableProperty.Create(nameof(IsActive), typeof(bool), typeof(CircleButton), true, propertyChanged: recolor);

        public bool IsPrimary
        {
            get => (bool)GetValue(IsPrimaryProperty);
            set => SetValue(IsPrimaryProperty, value);
        }
        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public CircleButton()
        {
            CornerRadius = 25;
            MyButton.Recolor(this, IsPrimary, IsActive);
        }

        private static void recolor(BindableObject bindable, object oldvalue, object newvalue)
        {
            var button = (CircleButton)bindable;
            MyButton.Recolor(button, button.IsPrimary, button.IsActive);
        }
    }
}
