/*
 * Adds the int field dada; GetFader stays the base one, which returns null.
 */
using UnityEngine;

namespace Blocks.UI
{
	public class UIMoveFadeClip : UIFadeClip
	{
		public int dada;
	}
}
