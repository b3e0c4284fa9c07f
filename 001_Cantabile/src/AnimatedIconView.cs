/*
 * Shows one of three images to reflect recent activity. On each animation timer tick the view
 * polls StateProvider if it is set, and records the time an Active or Partial state was last seen.
 * It then shows the image for the strongest state still within the hold duration, which is 0.2 by
 * default. SetIsActive wraps a boolean callback as a StateProvider that reports only Active or
 * None. The view is cached and takes the size of the first image.
 */
using System;

sealed class AnimatedIconView : GuiKit.Composited.View, GuiKit.AnimationTimer.IListener
{
	ActivityState _currentState;
	double _lastActiveTime;
	double _lastPartialTime;
	double _holdDuration;
	public Func<ActivityState> StateProvider;
	Func<bool> _isActive;
	/// <summary>
	/// UpdateBackground indexes this array by the integer value of ActivityState. Index 0 is also
	/// the initial background and gives the measured size.
	/// </summary>
	GuiKit.ImageDrawable[] _images = new GuiKit.ImageDrawable[3];

	public AnimatedIconView()
	{
		_images[0] = new GuiKit.ImageDrawable(new GuiKit.Image(StringTable2.Get(-1952129326)), GuiKit.Gravity.Center);
		_images[1] = new GuiKit.ImageDrawable(new GuiKit.Image(StringTable2.Get(-1952129294)), GuiKit.Gravity.Center);
		_images[2] = new GuiKit.ImageDrawable(new GuiKit.Image(StringTable2.Get(-1952107513)), GuiKit.Gravity.Center);
		Background = _images[0];
		AccessibilityText = Localizer.Localize(StringTable2.Get(-1952129393));
		SetHoldDuration(0.2);
		RenderMode = GuiKit.Composited.RenderMode.Cached;
		WantsAnimationTimer = true;
	}

	protected override GuiKit.Size OnMeasure(double width, double height)
	{
		return _images[0].PointSize;
	}

	public void RecordStateChange(ActivityState state)
	{
		if (state == ActivityState.Active)
		{
			_lastActiveTime = GuiKit.AnimationTimer.CurrentTime;
			return;
		}
		if (state == ActivityState.Partial)
			_lastPartialTime = GuiKit.AnimationTimer.CurrentTime;
	}

	ActivityState GetCurrentState()
	{
		double now = GuiKit.AnimationTimer.CurrentTime;
		// Active wins over Partial. With a hold of 0.2, an Active at 9.9 and a Partial at 9.95
		// still show Active at time 10.0, because 0.1 < 0.2.
		if (now - _lastActiveTime < GetHoldDuration())
			return ActivityState.Active;
		if (now - _lastPartialTime < GetHoldDuration())
			return ActivityState.Partial;
		return ActivityState.None;
	}

	void UpdateBackground()
	{
		var state = GetCurrentState();
		// Background is only reassigned when the chosen state differs from the one last shown.
		if (state != _currentState)
		{
			_currentState = state;
			Background = _images[(int)state];
		}
	}

	public double GetHoldDuration()
	{
		return _holdDuration;
	}

	public void SetHoldDuration(double duration)
	{
		_holdDuration = duration;
	}

	public Func<bool> GetIsActive()
	{
		return _isActive;
	}

	public void SetIsActive(Func<bool> isActive)
	{
		_isActive = isActive;
		if (isActive == null)
		{
			StateProvider = null;
			return;
		}
		// GetStateFromIsActive calls _isActive on every timer tick while this provider is set.
		StateProvider = GetStateFromIsActive;
	}

	protected override void OnAnimationTimer()
	{
		if (StateProvider != null)
			RecordStateChange(StateProvider());
		UpdateBackground();
	}

	ActivityState GetStateFromIsActive()
	{
		if (!_isActive())
			return ActivityState.None;
		return ActivityState.Active;
	}
}
