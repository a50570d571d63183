using System.Security;
using System.Windows;
using System.Windows.Controls;
using TordeMex.Domain;

namespace IxriRo.View.Common
{
    /// <summary>
    /// Привязка PasswordBox к свойству SecureString ViewModel (в XAML:
    /// common:PasswordBoxAssistant.SecurePassword="{Binding Password}"). Каждое изменение пароля
    /// присваивает свойству новую копию SecurePassword; значение из ViewModel, пришедшее не из этого
    /// поля, выводится в поле.
    /// </summary>
    public static class PasswordBoxAssistant
    {
        // Значение по умолчанию отлично от любого привязанного, поэтому первая привязка (даже null)
        // вызывает OnSecurePasswordChanged и подписку на PasswordChanged.
        private static readonly SecureString Unset = new SecureString();

        public static readonly DependencyProperty SecurePasswordProperty =
            DependencyProperty.RegisterAttached("SecurePassword", typeof(SecureString), typeof(PasswordBoxAssistant),
                new FrameworkPropertyMetadata(Unset, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSecurePasswordChanged));

        private static readonly DependencyProperty UpdatingProperty =
            DependencyProperty.RegisterAttached("Updating", typeof(bool), typeof(PasswordBoxAssistant));

        public static SecureString GetSecurePassword(DependencyObject d) => (SecureString)d.GetValue(SecurePasswordProperty);

        public static void SetSecurePassword(DependencyObject d, SecureString value) => d.SetValue(SecurePasswordProperty, value);

        private static void OnSecurePasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is PasswordBox box))
                return;

            box.PasswordChanged -= Box_PasswordChanged;
            if (!(bool)box.GetValue(UpdatingProperty))
                box.Password = (e.NewValue as SecureString)?.GetString() ?? string.Empty;
            box.PasswordChanged += Box_PasswordChanged;
        }

        private static void Box_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = (PasswordBox)sender;
            box.SetValue(UpdatingProperty, true);
            try
            {
                SetSecurePassword(box, box.SecurePassword);
            }
            finally
            {
                box.SetValue(UpdatingProperty, false);
            }
        }
    }
}
