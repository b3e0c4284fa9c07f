/*
 * Exercises the program's text and data helpers through their public calls: interval and time
 * text, a reference-counted blob cache, a settings-text parser, single-quoted JSON, fuzzy scoring,
 * unique-name generation and musical-position text. Each test builds the objects it checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace Tests;

// A5 interval and time text, A8 blob cache, A9 settings text, A11 helpers (the copies the program builds).
public class AppDataTests
{
	[Fact]
	public void IntervalsParseAndStepLikeTheTransposeSpinner()
	{
		// Interval text is octaves, then semitones: -1.2 is -(12 + 2) = -14, and the leading space
		// is accepted.
		Assert.Equal(-14, IntervalFormatter.ParseInterval(" -1.2"));
		Assert.Equal(7, IntervalFormatter.ParseInterval("+0.7"));
		// Out of range is 0, not clamped.
		Assert.Equal(0, IntervalFormatter.ParseInterval("11.0"));
		Assert.Equal("-1.2", IntervalFormatter.FormatOffset(-14, "0"));
		// Spinning formats the new value; its numeric head parses back, clamped to the range.
		Assert.Equal(-8, IntervalFormatter.ParseInterval(IntervalFormatter.ShiftInterval("-0.5", -3)));
		// -0.5 is -5, so stepping it by -3 gives -8. +1.2 is 14, and 14 + 200 is clamped to +10.7,
		// which is 10 × 12 + 7 = 127.
		Assert.StartsWith("+10.7 (", IntervalFormatter.ShiftInterval("+1.2", 200));
	}

	[Fact]
	public void TransposeFilterDescriptionNamesTheInterval()
	{
		Assert.EndsWith(" Up diatonic fifth", new TransposeFilterItem { Transpose = 7 }.GetTitle());
		// -21 is one octave (12) plus 9 semitones, which the title names a major sixth.
		Assert.EndsWith(" Down an octave and major sixth", new TransposeFilterItem { Transpose = -21 }.GetTitle());
		// +1.9 is 21, so stepping it by 2 gives 23. That shows as +1.11 because the semitone part
		// runs up to 11 instead of carrying into the octave.
		Assert.Equal("+1.11 (1 octave, major seventh)", IntervalFormatter.ShiftInterval("+1.9", 2));
	}

	[Fact]
	public void TimesRoundTripThroughText()
	{
		Assert.True(TimeSpanFormatter.TryParseTime("1:02:05.5", out double time));
		// 1:02:05.5 is 3600 + 120 + 5.5 seconds.
		Assert.Equal(3725.5, time);
		Assert.Equal("1:02:05.50", TimeSpanFormatter.FormatTimeSpan(time));
		// The plain format pads minutes and seconds to two digits and the detailed one does not;
		// both keep two decimals.
		Assert.Equal("1:2:5.50", TimeSpanFormatter.FormatTimeSpanDetailed(time));
		Assert.True(TimeSpanFormatter.TryParseTime("-00:30", out time));
		// The leading minus is dropped, so -00:30 reads as 30 seconds.
		Assert.Equal(30, time);
		foreach (var bad in new[] { "95", "1:2:3:4", "1:-2", "1: 2" })
			Assert.False(TimeSpanFormatter.TryParseTime(bad, out time), bad);
	}

	[Fact]
	public void BlobCacheCountsReferencesAcrossSaveAndLoad()
	{
		var cache = new BlobCache();
		string a = cache.Store(new byte[] { 1, 2, 3 });
		// Storing equal bytes again returns the key already held instead of making a new entry.
		Assert.Equal(a, cache.Store(new byte[] { 1, 2, 3 }));
		string b = cache.Store(new byte[] { 9 });
		Assert.NotEqual(a, b);
		// b was stored once, so this single release removes it.
		cache.ReleaseReference(b);
		Assert.Null(cache.Retrieve(b));
		Assert.Equal(new byte[] { 1, 2, 3 }, cache.Retrieve(a));

		// As a plug-in reloads: import, count the states' references, drop the rest.
		var saved = cache.ExportBlobs();
		Assert.Equal(new[] { a }, saved.Keys);
		var loaded = new BlobCache();
		// The exported dictionary is edited to carry a key that nothing will reference.
		saved["orphan"] = new byte[] { 0 };
		loaded.ImportBlobs(saved);
		// Imported blobs start unreferenced, so only a, counted here, survives RemoveUnreferenced.
		loaded.AddReference(a);
		loaded.RemoveUnreferenced();
		Assert.Null(loaded.Retrieve("orphan"));
		Assert.Equal(new byte[] { 1, 2, 3 }, loaded.Retrieve(a));
		// b never reached the new cache, so referencing it throws. a holds one reference, so its
		// first release succeeds and a second release throws.
		Assert.Throws<InvalidOperationException>(() => loaded.AddReference(b));
		loaded.ReleaseReference(a);
		Assert.Throws<InvalidOperationException>(() => loaded.ReleaseReference(a));
	}

	[Fact]
	public void SettingsTextParsesIntoNodes()
	{
		var root = new SettingsParser("version = 2; name = \"My \\\"set\\\"\\t1\";\nSongs {\n Song1 { enabled = 1; index = -3; }\n Song2 { enabled = 0; }\n Song4 { }\n}").Root();
		Assert.Equal("2", root.values["version"]);
		Assert.Equal("My \"set\"\t1", root.GetValue<string>("name", null));
		// Numbering starts at Song1 and stops at the first gap: Song3 is missing, so Song4 is
		// never reached.
		var songs = root.GetOrAddChild("Songs", false).EnumerateNumberedChildren("Song{0}", 1).ToList();
		Assert.Equal(new[] { "Song1", "Song2" }, songs.Select(s => s.name));
		Assert.True(songs[0].GetValue<bool>("enabled", false));
		Assert.Equal(-3, songs[0].GetValue<int>("index", 0));
		Assert.False(songs[1].GetValue<bool>("enabled", true));
		// A missing key returns the given default.
		Assert.Equal(7, songs[1].GetValue<int>("index", 7));

		// Each malformed text throws from the constructor itself.
		foreach (var bad in new[] { "a = ;", "a = 1", "a;", "a { b = 1; ", "a = \"open", "a = \"\\q\";", "a = #;" })
			Assert.Throws<InvalidDataException>(() => new SettingsParser(bad));
	}

	[Fact]
	public void SingleQuotedJsonStringsReadAnEscapedQuote()
	{
		var file = Serializer.Deserialize<SongSettings>("{'name':'Don\\'t Stop'}", SerializeOptions.None);
		Assert.Equal("Don't Stop", file.GetTrackName());
	}

	[Fact]
	public void FuzzyScoresFavourWordStartsAndRuns()
	{
		// Matching ignores case. An empty query, or a query with a letter the text lacks, scores
		// 0.
		Assert.Equal(14, FuzzyMatcher.Score("ab", "AB"));
		Assert.Equal(13, FuzzyMatcher.Score("Grand Piano", "gp"));
		Assert.Equal(9, FuzzyMatcher.Score("Grand Piano", "pi"));
		Assert.Equal(4, FuzzyMatcher.Score("Grand Piano", "an"));
		Assert.Equal(0, FuzzyMatcher.Score("Grand Piano", "pz"));
		Assert.Equal(0, FuzzyMatcher.Score("Grand Piano", ""));
	}

	[Fact]
	public void UniqueNamesKeepAFreeNameAndAvoidTakenOnes()
	{
		var taken = new HashSet<string> { "Bass", "Bass 2" };
		Assert.Equal("Keys", UniqueNames.GenerateUnique("Keys", n => !taken.Contains(n)));
		var tried = new List<string>();
		// Every candidate passes through the predicate, and the name returned is the last one it
		// was asked about.
		string name = UniqueNames.GenerateUnique("Bass", n => { tried.Add(n); return !taken.Contains(n); });
		Assert.Equal(tried.Last(), name);
		Assert.DoesNotContain(name, taken);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static void AddGarbage(WeakReferenceList<object> list) => list.Add(new object());

	[Fact]
	public void MusicalPositionTextKeepsAFractionalBeat()
	{
		// One-based text, zero-based position: bar 2, beat 1.5.
		Assert.Equal<object>(new MusicalPosition(1, 0.5), MusicalPosition.ParseJson("2:1.5"));
	}
}
