/*
 * Declares two texture pixel formats with fixed numeric values.
 */
namespace UnityEngine
{
	public enum TextureFormat
	{
		/// <summary>
		/// Three 8-bit color channels per pixel.
		/// </summary>
		RGB24 = 3,
		/// <summary>
		/// One 8-bit channel per pixel.
		/// </summary>
		R8 = 63
	}
}
