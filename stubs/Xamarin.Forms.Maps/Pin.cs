// Stands in for Xamarin.Forms.Maps' Pin: a marker on the map. Two pins are equal when their Label, Position and
// Address are equal (==, !=, Equals, GetHashCode), as the app's lookup of a tapped pin needs.
using System;

namespace Xamarin.Forms.Maps
{
    public class Pin : Element
    {
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(Pin), null);

        public static readonly BindableProperty AddressProperty = BindableProperty.Create(nameof(Address), typeof(string), typeof(Pin), null);

        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(Position), typeof(Pin), default(Position));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        public Position Position
        {
            get { return (Position)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public event EventHandler Clicked;

        internal void SendMarkerClick()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This has no Type, so pins differing only in type are equal here. In Xamarin.Forms.Maps,
        /// Equals also compares Type.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Pin other && Label == other.Label && Position.Equals(other.Position) && Address == other.Address;
        }

        public override int GetHashCode()
        {
            return (Label, Position, Address).GetHashCode();
        }

        public static bool operator ==(Pin left, Pin right)
        {
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right));
        }

        public static bool operator !=(Pin left, Pin right)
        {
            return !(left == right);
        }
    }
}
