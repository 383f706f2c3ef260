// Stand-in for WPF's PresentationCore (System.Windows.Media.Color): WPF does not load under Mono, so the
// library references this assembly instead. Only what the library uses: the four channels and value equality.
namespace System.Windows.Media
{
	[Serializable]
	public struct Color
	{
		public byte A { get; set; }
		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }

		public static Color FromArgb(byte a, byte r, byte g, byte b)
		{
			return new Color { A = a, R = r, G = g, B = b };
		}

		public static bool operator ==(Color color1, Color color2)
		{
			return color1.A == color2.A && color1.R == color2.R && color1.G == color2.G && color1.B == color2.B;
		}

		public static bool operator !=(Color color1, Color color2)
		{
			return !(color1 == color2);
		}

		public override bool Equals(object obj)
		{
			return obj is Color && this == (Color)obj;
		}

		public override int GetHashCode()
		{
			return (A << 24) | (R << 16) | (G << 8) | B;
		}
	}
}
