/*
 * Native fader node whose target, level and ratio are cached in fields and also pushed to the
 * native object through MakeArgument. Its channel count comes from the target.
 */
using System;
using Cantabile;

internal sealed class Fader : AttachableObject, AudioNode {
	private AudioNode target;

	private float level = 1f;

	private float ratio = 0.8f;

	public Fader() : base(CoreInterop.Interop_Construct(HandleKind.Fader, IntPtr.Zero)) {
	}

	public AudioNode GetTarget() {
		return target;
	}

	public void SetTarget(AudioNode node) {
		target = node;
		// A null node is sent as IntPtr.Zero.
		MakeArgument(0, (node == null) ? IntPtr.Zero : node.GetNativeHandle());
	}

	public float GetLevel() {
		return level;
	}

	public void SetLevel(float value) {
		level = value;
		MakeArgument(1, value);
	}

	public float GetRatio() {
		return ratio;
	}

	public void SetRatio(float value) {
		ratio = value;
		MakeArgument(2, value);
	}

	/// <summary>
	/// The handle is whatever MakeArgument returns for slot 3; it is not a stored field.
	/// </summary>
	IntPtr AudioNode.GetNativeHandle() {
		return MakeArgument(3);
	}

	int AudioNode.GetChannelCount() {
		if (target != null) {
			return target.GetChannelCount();
		}
		// Without a target the fader reports zero channels.
		return 0;
	}
}
