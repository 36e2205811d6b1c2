using Plugin.Iconize;
using Xamarin.Forms;

namespace SyraVan
{
    /// <summary>
    /// The round icon button; its Text is an icon key such as "fas-plus". Coloured as MyButton.
    /// </summary>
    public class CircleButton : IconButton
    {
        public static readonly BindableProperty IsPrimaryProperty = MyButton.IsPrimaryProperty;
        public static readonly BindableProperty IsActiveProperty = MyButton.IsActiveProperty;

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
            MyButton.Recolor(this);
        }
    }
}
