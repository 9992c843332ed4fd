using System;
using Unity.Entities;
using UnityEngine;

namespace GarneNo
{
	// Special-grade domains get a clearly distinct colour of their own.
	public static class MC_DomainHeroLook
	{
		/// <summary>
		/// Matching is exact and case-sensitive. Any other name, null included, falls back to
		/// white.
		/// </summary>
		public static Color Colour(string name)
		{
			if (name == "Infinite Void") return new Color(0.55f, 0.75f, 1f);
			if (name == "Malevolent Shrine") return new Color(0.95f, 0.1f, 0.1f);
			if (name == "Self-Embodiment of Perfection") return new Color(0.55f, 0.65f, 0.8f);
			return Color.white;
		}
	}
}
