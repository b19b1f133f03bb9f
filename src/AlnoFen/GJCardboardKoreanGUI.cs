/*
 * Swaps the IMGUI skin font to a Korean-capable OS font while drawing; callers pair Use with
 * Restore, as DrawEditor does in a finally block.
 */
using BepInEx.Logging;
using UnityEngine;

namespace AlnoFen
{
	/// <summary>Swaps the IMGUI skin font to a Korean-capable system font while BOX controls are drawn.</summary>
	internal static class GJCardboardKoreanGUI
	{
		private static Font _font;
		private static bool _tried;

		internal static Font EnsureFont()
		{
			if (_tried) return _font;
			// Set before the attempt, so a failed lookup is not retried and later calls return
			// null.
			_tried = true;
			try
			{
				_font = Font.CreateDynamicFontFromOSFont(new[] { "Malgun Gothic", "맑은 고딕", "Gulim", "굴림", "Arial Unicode MS" }, 15);
			}
			catch (System.Exception e)
			{
				GJDogDollPlugin.Instance?.DogLogger.LogWarning($"[ELNEVEX BOX UI] Korean system font unavailable: {e.Message}");
			}
			return _font;
		}

		internal static Font Use()
		{
			Font previous = GUI.skin.font;
			Font ko = EnsureFont();
			if (ko != null) GUI.skin.font = ko;
			return previous;
		}

		internal static void Restore(Font previous) { GUI.skin.font = previous; }
	}
}
