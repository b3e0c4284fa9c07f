/*
 * Round-trips plain objects through JsonStore. JsonRatio writes itself as one string through its
 * ToJson/FromJson pair, and JsonDoc covers scalars, an enum, bytes, collections, a get-only child
 * and an internal field. JsonNamed shows that a JsonName attribute limits reading to the marked
 * members. Each test writes or hand-builds a file and then calls PopulateFile to fill an existing
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests;

public enum JsonMode { Off, Live }

public struct JsonRatio
{
	public int A, B;
	public string ToJson() => A + "/" + B;
	/// <summary>
	/// FromJson needs exactly the "A/B" form; a value without a slash or with non-numbers throws.
	/// </summary>
	public static JsonRatio FromJson(string s) { var p = s.Split('/'); return new JsonRatio { A = int.Parse(p[0]), B = int.Parse(p[1]) }; }
}

public class JsonChild
{
	public string Label;
}

public class JsonDoc
{
	public string Name;
	public int Count;
	public double Gain;
	public bool On;
	public JsonMode Mode;
	public JsonRatio Ratio;
	public byte[] Data;
	public List<int> Notes;
	public Dictionary<string, string> Tags { get; set; }
	public JsonChild Child { get; } = new JsonChild();
	/// <summary>
	/// The test shows this internal field is neither written nor read back.
	/// </summary>
	internal string Hidden = "kept";
}

public class JsonNamed
{
	[JsonName("id")]
	public string Id;
	public string Other;
}

// A1: the JSON mapping (JsonTypeInfo through the JsonStore files the program reads and writes).
public class SupportJsonTests
{
	/// <summary>
	/// A new GUID per call keeps files from parallel tests apart.
	/// </summary>
	static string TempFile() => Path.Combine(Path.GetTempPath(), "json-" + Guid.NewGuid().ToString("N") + ".json");

	[Fact]
	public void JsonStoreWritesAndReadsBackAnObject()
	{
		var doc = new JsonDoc
		{
			Name = "Set \"1\"", Count = 42, Gain = -3.25, On = true, Mode = JsonMode.Live,
			Ratio = new JsonRatio { A = 3, B = 4 }, Data = new byte[] { 1, 2, 250 },
			Notes = new List<int> { 60, 64, 67 }, Tags = new Dictionary<string, string> { ["k"] = "v" },
		};
		doc.Child.Label = "inner";
		// Changed before writing, so a value of "kept" after reading proves the field was skipped
		// both ways.
		doc.Hidden = "not written";
		string path = TempFile();
		try
		{
			JsonStore.WriteFileSafely(path, doc, SerializerOptions.None, null);
			string text = File.ReadAllText(path);
			Assert.Contains("\"ratio\":\"3/4\"", text);
			Assert.DoesNotContain("hidden", text);

			var back = new JsonDoc();
			// The reference is taken first so the test can check that the same child instance was
			// filled.
			var child = back.Child;
			JsonStore.PopulateFile(path, back, SerializerOptions.None);
			Assert.Equal(doc.Name, back.Name);
			Assert.Equal(42, back.Count);
			Assert.Equal(-3.25, back.Gain);
			Assert.True(back.On);
			Assert.Equal(JsonMode.Live, back.Mode);
			Assert.Equal(4, back.Ratio.B);
			Assert.Equal(doc.Data, back.Data);
			Assert.Equal(doc.Notes, back.Notes);
			Assert.Equal("v", back.Tags["k"]);
			// A get-only member is filled in place.
			Assert.Same(child, back.Child);
			Assert.Equal("inner", back.Child.Label);
			Assert.Equal("kept", back.Hidden);
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void JsonNamedMembersOnlyAndTrailingDataIsAnError()
	{
		string path = TempFile();
		try
		{
			// An unknown key with nested arrays and objects is skipped whole, and "id" after it is
			// still read.
			File.WriteAllText(path, "{\"other\":\"x\", \"unknown\":[1,{\"a\":null}], \"id\":\"7\"}");
			var named = new JsonNamed();
			JsonStore.PopulateFile(path, named, SerializerOptions.None);
			Assert.Equal("7", named.Id);
			Assert.Null(named.Other);

			// The object itself is complete; the stray "{" after it is what makes the read throw.
			File.WriteAllText(path, "{\"id\":\"8\"} {");
			Assert.Throws<InvalidDataException>(() => JsonStore.PopulateFile(path, new JsonNamed(), SerializerOptions.None));
		}
		finally
		{
			File.Delete(path);
		}
	}
}
