/*
 * Fade clip whose GetFader creates an Animator-driven fader.
 */
using UnityEngine;

namespace Blocks.UI
{
	public class UIAnimationFadeClip : UIFadeClip
	{
		public override UIFaderBase GetFader()
		{
			return new UIAnimationFader();
		}
	}
}
