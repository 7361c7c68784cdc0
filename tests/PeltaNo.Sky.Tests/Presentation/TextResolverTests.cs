/*
 * Checks TextResolver's string table against the code that uses it, and how it fills in arguments.
 * The coverage test scans the source folders for literal keys passed to Get, adds the
 * DiagnosticCommand names and the keys composed at run time, and requires each key to resolve to
 * non-empty text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Localization;
using Xunit;

namespace PeltaNo.Sky.Tests.Presentation
{
	public class TextResolverTests
	{
		private static string RepositoryRoot()
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			// Walks up from the test's output folder to the folder holding the solution file, so
			// the source paths below resolve wherever the build output lands.
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, "PeltaNoSky.sln")))
			{
				dir = dir.Parent;
			}
			return dir.FullName;
		}

		[Fact]
		public void EveryKeyTheCodeAsksForIsInTheTable()
		{
			// Captures the first string-literal argument of TextResolver.Get or textResolver.Get.
			// Keys passed as variables do not match, which is why further keys are listed by hand
			// below.
			var call = new Regex(@"[tT]extResolver\.Get\(\s*""([^""]+)""");
			var folders = new[] { "PeltaNo.Sky", "PeltaNo.Sky.Data", "PeltaNo.Sky.Presentation" };
			var keys = folders
				.SelectMany(f => Directory.EnumerateFiles(Path.Combine(RepositoryRoot(), "src", f), "*.cs", SearchOption.AllDirectories))
				.Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
				.SelectMany(f => call.Matches(File.ReadAllText(f)).Select(m => m.Groups[1].Value))
				.Concat(Enum.GetNames(typeof(DiagnosticCommand)))
				.Concat(new[] { "HideParticipants", "ExitFullScreen", "FullScreen", "EndYourOrOthers", "EndCall2", "MuteAllParticipants", "UnmuteAllParticipants",
					"SomeParticipantsUnmutedMuteAll", "ModeratorMutedAllUnmuteToBeHeard", "ModeratorMutedAllMuteToBeSilent", "ModeratorControlsMuteForAll",
					"Unreachable", "Busy", "Unanswered", "ProvisionOtherError", "UnableContactServer", "ServerUnknownError" })
				.Distinct()
				.ToList();

			// Requiring more than 100 keys stops the test from passing when the scan finds
			// nothing, for instance if the folders or the pattern stop matching.
			Assert.True(keys.Count > 100);
			// Comparing against an empty array makes a failure list every unresolved key at once.
			Assert.Equal(new string[0], keys.Where(k => string.IsNullOrEmpty(TryGet(k))).ToArray());
		}

		private static string TryGet(string key)
		{
			try
			{
				return TextResolver.Get(key);
			}
			catch (ArgumentException)
			{
				// Unknown keys throw ArgumentException; TryGet turns that into null so they count
				// as missing.
				return null;
			}
		}

		[Fact]
		public void ArgumentsFillThePlaceholders()
		{
			Assert.Equal("3 missed calls", TextResolver.Get("MissedCalls", 3));
			Assert.Equal("555 1234, extension 42", TextResolver.Get("USExtension", "555 1234", "42"));
		}

		[Fact]
		public void WithoutArgumentsTheTextStaysUnformatted()
		{
			Assert.Contains("{0}", TextResolver.Get("YouCanOnlyInviteDomains"));
			// Without arguments the raw text is returned with its braces, and the empty key maps
			// to an empty string instead of throwing.
			Assert.Equal(string.Empty, TextResolver.Get(""));
		}
	}
}
