/*
 * A WPF control that edits an IPv4 address in four text boxes and exposes it as the two-way
 * Address dependency property. Typing runs ViewChanged, which cleans the box, moves focus onward
 * and writes the parsed address into Address. An outside change runs ModelChanged, which refills
 * the boxes. Two flags stop these paths from feeding back into each other.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;

namespace IxriRo.View.Common
{
    public partial class IpBox
    {
        /// <summary>
        /// This flag is set while the control writes Address itself, so OnAddressChanged does not
        /// refill the boxes from the value just built from them.
        /// </summary>
        private bool _internalChange;
        /// <summary>
        /// This flag is set while text is assigned from code, so the TextChanged and LostFocus
        /// handlers ignore those changes.
        /// </summary>
        private bool _suppressTextChangedEvents;

        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register("Address", typeof(IPAddress), typeof(IpBox),
                new FrameworkPropertyMetadata(null, OnAddressChanged) { BindsTwoWayByDefault = true });

        /// <summary>
        /// Registered under the name ValueChanged and raised, bubbling, after every Address change,
        /// whichever side caused it.
        /// </summary>
        public static readonly RoutedEvent AddressChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged",
            RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<IPAddress>), typeof(IpBox));

        public IpBox()
        {
            InitializeComponent();
        }

        public IPAddress Address
        {
            get { return (IPAddress)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<IPAddress> ValueChanged
        {
            add { AddHandler(AddressChangedEvent, value); }
            remove { RemoveHandler(AddressChangedEvent, value); }
        }

        protected virtual void OnAddressChanged(RoutedPropertyChangedEventArgs<IPAddress> args)
        {
            if (!_internalChange)
                ModelChanged(args.NewValue);

            RaiseEvent(args);
        }

        private static void OnAddressChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var ipAddressControl = (IpBox)obj;
            var e = new RoutedPropertyChangedEventArgs<IPAddress>(
                (IPAddress)args.OldValue, (IPAddress)args.NewValue, AddressChangedEvent);
            ipAddressControl.OnAddressChanged(e);
        }

        private void ViewChanged(object sender, TextChangedEventArgs e)
        {
            if (!(e.Source is TextBox))
                return;

            if (_suppressTextChangedEvents)
                return;

            var theBox = (TextBox)e.Source;
            var oldIndex = theBox.SelectionStart;

            // Every non-digit, including a typed dot, is dropped and only the first three digits
            // are kept, so "1a2b34" becomes "123".
            var val = new string(theBox.Text.ToArray()
                .Where(char.IsDigit)
                .ToArray());

            val = val.Substring(0, Math.Min(3, val.Length));

            // A third digit or a typed dot moves focus to the next box. The fourth box has no next
            // box and keeps focus.
            if (val.Length == 3 || theBox.Text.Contains('.'))
            {
                if (Equals(theBox, part1))
                {
                    part2.Focus();
                    part2.SelectAll();
                }
                else if (Equals(theBox, part2))
                {
                    part3.Focus();
                    part3.SelectAll();
                }
                else if (Equals(theBox, part3))
                {
                    part4.Focus();
                    part4.SelectAll();
                }

                // Leading zeros are trimmed only when the part is complete: "007" becomes "7" and
                // "000" becomes "0".
                if (val == "000")
                    val = "0";
                else if (val != "0")
                    val = val.TrimStart('0');
            }

            // A value above 255 turns the box red but is kept. The address built below then fails
            // to parse.
            if (!string.IsNullOrWhiteSpace(val))
                theBox.Background = Convert.ToInt16(val) > 255 ? Brushes.Red : Brushes.White;

            // The cleaned text is written back under the flag so the assignment does not re-enter
            // this handler. The caret keeps its old index, clamped to the new length.
            _suppressTextChangedEvents = true;
            try
            {
                theBox.Text = val;

                theBox.SelectionStart = Math.Min(oldIndex, val.Length);
                theBox.SelectionLength = 0;
            }
            finally
            {
                _suppressTextChangedEvents = false;
            }

            var ip = $"{part1.Text}.{part2.Text}.{part3.Text}.{part4.Text}";
            try
            {
                // When parsing fails, newValue is null, so Address stays cleared until the four
                // boxes form a valid address.
                IPAddress.TryParse(ip, out var newValue);
                _internalChange = true;
                try
                {
                    SetValue(AddressProperty, newValue);
                }
                finally
                {
                    _internalChange = false;
                }
            }
            catch (ArgumentException)
            {
                // Illegal value being typed, wait until it is corrected
            }
        }

        /// <summary>
        /// Lost focus caused by a code-side text update is ignored; otherwise Address is rebuilt
        /// from all four boxes.
        /// </summary>
        private void PartLostFocus(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is TextBox))
                return;

            if (_suppressTextChangedEvents)
                return;
            ViewLostFocus();
        }

        private void ModelChanged(IPAddress value)
        {
            _suppressTextChangedEvents = true;
            try
            {
                if (value == null)
                {
                    part1.Text = part2.Text = part3.Text = part4.Text = "";
                    return;
                }

                byte[] array = value.GetAddressBytes();
                part1.Text = array[0].ToString();
                part2.Text = array[1].ToString();
                part3.Text = array[2].ToString();
                part4.Text = array[3].ToString();
            }
            finally
            {
                _suppressTextChangedEvents = false;
            }
        }

        /// <summary>
        /// Does the same parse and write as the end of ViewChanged, without the per-box cleanup.
        /// Text that does not parse sets Address to null.
        /// </summary>
        private void ViewLostFocus()
        {
            var ip = $"{part1.Text}.{part2.Text}.{part3.Text}.{part4.Text}";

            IPAddress newValue = null;
            try
            {
                IPAddress.TryParse(ip, out newValue);
            }
            catch (ArgumentException)
            {
                // Illegal value being typed, wait until it is corrected
            }

            _internalChange = true;
            try
            {
                SetValue(AddressProperty, newValue);
            }
            finally
            {
                _internalChange = false;
            }
        }
    }
}
