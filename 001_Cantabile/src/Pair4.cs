/*
 * Immutable pair with value equality over both components, using the default equality comparers.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair4<TFirst, TSecond> {
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly TFirst first;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly TSecond second;

	[DebuggerHidden]
	public Pair4(TFirst first, TSecond second) {
		this.first = first;
		this.second = second;
	}

	public TFirst GetFirst() {
		return first;
	}

	public TSecond GetSecond() {
		return second;
	}

	[DebuggerHidden]
	public override bool Equals(object obj) {
		// The as cast fails for any other type, including a Pair4 with different type arguments,
		// so the result is false.
		Pair4<TFirst, TSecond> other = obj as Pair4<TFirst, TSecond>;
		if (other != null && EqualityComparer<TFirst>.Default.Equals(first, other.first)) {
			return EqualityComparer<TSecond>.Default.Equals(second, other.second);
		}
		return false;
	}

	[DebuggerHidden]
	public override int GetHashCode() {
		// The first component's hash is offset, multiplied and added to the second component's
		// hash, so swapping the components usually gives a different hash.
		return (-603606898 + EqualityComparer<TFirst>.Default.GetHashCode(first)) * -1521134295 + EqualityComparer<TSecond>.Default.GetHashCode(second);
	}

	[DebuggerHidden]
	public override string ToString() {
		// Null components are passed to the format as null rather than converted to text.
		return string.Format(null, StringTable2.cca(-1952070553), new object[2] {
			first != null ? first.ToString() : null,
			second != null ? second.ToString() : null
		});
	}
}
