// Stand-in for the Unity engine's Color: only the members this tool calls.
namespace UnityEngine
{
	public struct Color
	{
		public float r;
		public float g;
		public float b;
		public float a;

		public Color(float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		/// <summary>Hue, saturation and value, each in 0..1; the hue is below 1.</summary>
		public static void RGBToHSV(Color rgb, out float h, out float s, out float v)
		{
			var max = Mathf.Max(rgb.r, Mathf.Max(rgb.g, rgb.b));
			var min = Mathf.Min(rgb.r, Mathf.Min(rgb.g, rgb.b));
			var delta = max - min;
			v = max;
			s = max > 0f ? delta / max : 0f;
			if (delta <= 0f)
			{
				h = 0f;
				return;
			}
			if (max == rgb.r) h = (rgb.g - rgb.b) / delta;
			else if (max == rgb.g) h = 2f + (rgb.b - rgb.r) / delta;
			else h = 4f + (rgb.r - rgb.g) / delta;
			h /= 6f;
			if (h < 0f) h += 1f;
			if (h >= 1f) h -= 1f;
		}

		public static Color HSVToRGB(float h, float s, float v)
		{
			if (s <= 0f) return new Color(v, v, v, 1f);
			var scaled = (h - (float)System.Math.Floor(h)) * 6f;
			var sector = (int)System.Math.Floor(scaled);
			var f = scaled - sector;
			var p = v * (1f - s);
			var q = v * (1f - s * f);
			var t = v * (1f - s * (1f - f));
			switch (sector % 6)
			{
				case 0: return new Color(v, t, p, 1f);
				case 1: return new Color(q, v, p, 1f);
				case 2: return new Color(p, v, t, 1f);
				case 3: return new Color(p, q, v, 1f);
				case 4: return new Color(t, p, v, 1f);
				default: return new Color(v, p, q, 1f);
			}
		}

		public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

		public static implicit operator Color32(Color c) => new Color32(
			(byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f),
			(byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
			(byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f),
			(byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
	}
}
