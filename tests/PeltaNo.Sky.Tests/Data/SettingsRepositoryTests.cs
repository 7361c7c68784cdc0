/*
 * Round-trips the user's settings through a SettingsRepository rooted in a fresh temporary folder,
 * which the constructor creates and Dispose deletes. Each test builds a repository, calls Load
 * before touching Settings, edits the values and calls Save. A second repository then reads back
 * what Settings.json in that folder holds. Together the tests pin down which values persist, when
 * the password is kept, and how a corrupt file and a missing Load are reported.
 */
using System;
using System.IO;
using PeltaNo.Sky.Data;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	public class SettingsRepositoryTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for every test, so each test gets its own folder under the
		/// temp path and no file written by another test can reach Load.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "sky-settings-" + Guid.NewGuid().ToString("N"));

		public SettingsRepositoryTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			// The delete is recursive because the folder still holds the Settings.json the tests
			// write, and a non-recursive delete would throw on a non-empty folder.
			Directory.Delete(folder, true);
		}

		[Fact]
		public void SavedSettingsLoadBackWithoutThePasswordUnlessSigningInAutomatically()
		{
			var repository = new SettingsRepository(folder);
			// Load runs on an empty folder here, so Settings holds the defaults that the first
			// assertion checks.
			repository.Load();
			var settings = repository.Settings;
			// A new user is told once that closing leaves the program in the tray.
			Assert.True(settings.TooltipOnMinimizedInsteadOfClosed);
			settings.TooltipOnMinimizedInsteadOfClosed = false;
			settings.UserName = "ann@example.com";
			settings.Password = "secret";
			settings.Server = "sky.example.com";
			settings.ProxySettings = ProxySettings.Manual;
			settings.WebProxyHost = "proxy";
			settings.WebProxyPort = 8080;
			settings.StartupOnLogin = true;
			settings.ClosingMinimizesInstead = true;
			settings.GuestUserSelected = true;
			// The password is set while LoginAutomatically stays false, which is why the reload
			// below expects the password to come back null.
			repository.Save();

			// A second repository sees only what Save put on disk, so every assertion below checks
			// persistence rather than the first instance's memory.
			var reloaded = new SettingsRepository(folder);
			reloaded.Load();
			Assert.Equal(Path.Combine(folder, "Settings.json"), reloaded.SettingsLocation);
			Assert.Equal("ann@example.com", reloaded.Settings.UserName);
			Assert.Null(reloaded.Settings.Password);
			Assert.Equal("sky.example.com", reloaded.Settings.Server);
			Assert.Equal(ProxySettings.Manual, reloaded.Settings.ProxySettings);
			Assert.Equal("proxy", reloaded.Settings.WebProxyHost);
			Assert.Equal(8080, reloaded.Settings.WebProxyPort);
			Assert.True(reloaded.Settings.StartupOnLogin);
			Assert.True(reloaded.Settings.ClosingMinimizesInstead);
			Assert.True(reloaded.Settings.GuestUserSelected);
			Assert.False(reloaded.Settings.TooltipOnMinimizedInsteadOfClosed);
		}

		[Fact]
		public void AutomaticSignInSelectsTheRegisteredUserAndKeepsThePasswordProtected()
		{
			var repository = new SettingsRepository(folder);
			repository.Load();
			repository.Settings.LoginAutomatically = true;
			repository.Settings.GuestUserSelected = true;
			repository.Settings.Password = "secret";

			if (!OperatingSystem.IsWindows())
			{
				// DPAPI exists only on Windows: the failure comes back as the SettingsException the app reports.
				var error = Assert.Throws<SettingsException>(() => repository.Save());
				Assert.IsType<PlatformNotSupportedException>(error.InnerException);
				repository.Settings.Password = null;
			}
			// On Windows the protected password is written. Elsewhere the password was cleared
			// after the failed save, so this save succeeds. In both cases the file must not hold
			// the password as plain text.
			repository.Save();
			Assert.DoesNotContain("secret", File.ReadAllText(repository.SettingsLocation));

			var reloaded = new SettingsRepository(folder);
			reloaded.Load();
			// GuestUserSelected was set to true before saving, yet the reload has the registered
			// user selected, so automatic sign-in overrides the guest choice.
			Assert.True(reloaded.Settings.RegisteredUserSelected);
			Assert.False(reloaded.Settings.GuestUserSelected);
			Assert.Equal(OperatingSystem.IsWindows() ? "secret" : null, reloaded.Settings.Password);
		}

		[Fact]
		public void ACorruptFileIsReportedAndLeavesTheDefaults()
		{
			File.WriteAllText(Path.Combine(folder, "Settings.json"), "{ not json");
			var repository = new SettingsRepository(folder);

			// The parse failure surfaces as a SettingsException with the parser's error as
			// InnerException. Settings stays readable afterwards and holds the defaults.
			var error = Assert.Throws<SettingsException>(() => repository.Load());

			Assert.NotNull(error.InnerException);
			Assert.Null(repository.Settings.UserName);
			Assert.False(repository.Settings.LoginAutomatically);
		}

		[Fact]
		public void SettingsAreUnavailableBeforeLoad()
		{
			// Reading Settings before Load throws instead of handing out defaults.
			Assert.Throws<InvalidOperationException>(() => new SettingsRepository(folder).Settings);
		}
	}
}
