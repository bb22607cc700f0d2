/*
 * Sizes a scroll container to its single child: the minimum size follows the child's combined
 * minimum size and reserves room for whichever scrollbar will show, but stops at Limit on each
 * limited axis. Fit recomputes this whenever the child's minimum size, the limit or the theme
 * changes.
 */
using System;
using Godot;

namespace ObroLor.Game.Art;

/// <summary>
/// One child filling the scroll's width, so a column of controls wraps to it instead of scrolling sideways, with the scroll's size capped at <see cref="Limit"/>.
/// </summary>
/// <remarks>
/// The scroll's minimum size follows the content's up to the limit; when the content is taller than the limit, the width leaves room for the vertical scrollbar.
/// </remarks>
public partial class FitScroll : ScrollContainer
{
	private Vector2 _limit;
	private Control? _content;

	/// <summary>The most the content may grow to; zero on an axis is no limit.</summary>
	public Vector2 Limit
	{
		get => _limit;
		set
		{
			if (value != _limit)
			{
				_limit = value;
				Fit();
			}
		}
	}

	/// <summary>What the content wants with no limit.</summary>
	public Vector2 ContentSize => _content?.GetCombinedMinimumSize() ?? Vector2.Zero;

	/// <summary>Whether the content is being cut, on either axis, so there is more to scroll to.</summary>
	public bool Scrolls => Cut(ContentSize.X, _limit.X) || Cut(ContentSize.Y, _limit.Y);

	/// <summary>Hands over the one control to fill the width with.</summary>
	public FitScroll Holding(Control content)
	{
		ArgumentNullException.ThrowIfNull(content);

		_content = content;
		AddChild(content);
		content.MinimumSizeChanged += Fit;
		Fit();
		return this;
	}

	public override void _Notification(int what)
	{
		if (what == NotificationThemeChanged)
		{
			Fit();
		}
	}

	private void Fit()
	{
		var want = ContentSize;
		// When the content is taller than the limit, the vertical scrollbar will show, so its
		// width is added before the width is tested: limit (300, 200), content (250, 220) and a
		// 12-pixel bar give width 262 and height 200.
		var tall = Cut(want.Y, _limit.Y);
		var bar = tall ? GetVScrollBar().GetCombinedMinimumSize().X : 0f;
		var scroll = Cut(want.X + bar, _limit.X);
		var width = scroll ? _limit.X : want.X + bar;
		// A height only reaches the cap when something is cut, or a menu would paint empty space a new line filled before a scroll was ever wanted.
		var height = tall ? _limit.Y : want.Y + (scroll ? GetHScrollBar().GetCombinedMinimumSize().Y : 0f);
		// A horizontal scrollbar can push an otherwise fitting height over the cap: content (350,
		// 190) with a 12-pixel bar gives width 300 and height 202, cut back to 200.
		if (!tall && Cut(height, _limit.Y))
		{
			height = _limit.Y;
		}

		var minimum = new Vector2(Mathf.Floor(Mathf.Max(0f, width)), Mathf.Floor(Mathf.Max(0f, height)));
		if (minimum != CustomMinimumSize)
		{
			CustomMinimumSize = minimum;
		}
	}

	/// <summary>
	/// A zero or negative limit never cuts.
	/// </summary>
	private static bool Cut(float want, float limit) => limit > 0 && want > limit;
}
