using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
	// each test runs on its own copy of the stand-in's shipped state (IIS metabase and services), named by IISHOST_STATE
	public class VirtualDirectoryTests : IDisposable
	{
		/// <summary>
		/// A new GUID per instance keeps each test's state folder apart, because xUnit builds a new
		/// instance for each test.
		/// </summary>
		readonly string state = Path.Combine(Path.GetTempPath(), "iishost-" + Guid.NewGuid());
		readonly string dir;

		public VirtualDirectoryTests()
		{
			Directory.CreateDirectory(state);
			foreach (string file in new[] { "MetaBase.xml", "Services.txt" })
				File.Copy(Path.Combine(Programs.Root, "stubs/IisHost", file), Path.Combine(state, file));
			Environment.SetEnvironmentVariable("IISHOST_STATE", state);
			// The target folder lies inside the state folder, so Dispose deletes it along with the
			// state.
			dir = Path.Combine(state, "WebChart 8.0");
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("IISHOST_STATE", null);
			Directory.Delete(state, true);
		}

		List<string> Run(params string[] args)
		{
			return Programs.Run(Programs.VirtualDirectory, args);
		}

		XElement Key(string location)
		{
			// Matches the location with exact case, and gives null when no key has it, which lets
			// tests assert that a key is absent.
			return XDocument.Load(Path.Combine(state, "MetaBase.xml")).Root.Elements("Key").SingleOrDefault(k => (string)k.Attribute("Location") == location);
		}

		// a property's values as the metabase holds them, a MIME entry as .extension=type
		string Values(string location, string name)
		{
			XElement property = Key(location).Elements("Property").SingleOrDefault(p => (string)p.Attribute("Name") == name);
			// Values are joined with commas in stored order, so ".htm=text/html,.txt=text/plain"
			// means two MimeType entries; gives null when the property is absent.
			return property == null ? null : string.Join(",", property.Elements().Select(v => v.Name == "MimeType" ? v.Attribute("Extension").Value + "=" + v.Attribute("MimeType").Value : v.Value));
		}

		string W3svc
		{
			// Trim drops the trailing newline that WriteAllLines leaves, so a single running
			// service reads "w3svc Running".
			get { return File.ReadAllText(Path.Combine(state, "Services.txt")).Trim(); }
		}

		[Fact]
		public void NoArgumentsShowsUsageWithVersion()
		{
			List<string> boxes = Run();
			Assert.Single(boxes);
			Assert.StartsWith("C1VirtualDirectory.exe [create|delete|mimemap]", boxes[0]);
			Assert.Contains("(Version: 1.0.0.0)", boxes[0]);
		}

		/// <summary>
		/// iisdefault, IISDefault and the full IIS path all resolve to W3SVC/1/Root. "default"
		/// gives AccessScript true with no AccessWrite, "defaultwrite" gives AccessScript false
		/// with AccessWrite true, and an explicit list sets only its named flags.
		/// </summary>
		[Theory]
		[InlineData("iisdefault", "default", "true", null)]
		[InlineData("IIS://localhost/W3SVC/1/Root", "AccessRead=true,AccessWrite=true", null, "true")]
		[InlineData("IISDefault", "defaultwrite", "false", "true")]
		public void CreateMakesTheVirtualDirectoryAndItsFolderWithW3svcStoppedAroundIt(string parent, string props, string script, string write)
		{
			Assert.Empty(Run("create", parent, "WebChart8", dir, props));
			const string key = "W3SVC/1/Root/WebChart8";
			Assert.Equal("IIsWebVirtualDir", (string)Key(key).Attribute("KeyType"));
			Assert.Equal(dir, Values(key, "Path"));
			Assert.Equal("2", Values(key, "AppIsolated"));
			Assert.Equal("/LM/" + key, Values(key, "AppRoot"));
			Assert.Equal("WebChart8", Values(key, "AppFriendlyName"));
			Assert.Equal("true", Values(key, "AccessRead"));
			Assert.Equal(script, Values(key, "AccessScript"));
			Assert.Equal(write, Values(key, "AccessWrite"));
			Assert.True(Directory.Exists(dir));
			// w3svc was stopped and started again once the metabase was written
			Assert.Equal("w3svc Running", W3svc);
			// The comparison uses >= because both writes can land within the same file-time tick.
			Assert.True(File.GetLastWriteTimeUtc(Path.Combine(state, "Services.txt")) >= File.GetLastWriteTimeUtc(Path.Combine(state, "MetaBase.xml")));
		}

		[Fact]
		public void DeleteRemovesTheVirtualDirectoryAndItsFolder()
		{
			Run("create", "iisdefault", "WebChart8", dir, "default");
			Assert.Empty(Run("delete", "iisdefault", "WebChart8", dir));
			Assert.Null(Key("W3SVC/1/Root/WebChart8"));
			Assert.False(Directory.Exists(dir));
			Assert.NotNull(Key("W3SVC/1/Root"));
		}

		[Fact]
		public void MimemapAddsAndDeletesServerEntries()
		{
			Run("mimemap", "iisdefault", "add", ".oc2=data/c1chartx,.oc3=data/c1chart3dx");
			// The four server entries from the shipped metabase stay in place, and new entries are
			// appended in the order given; delete removes only the entry that matches.
			Assert.Equal(".htm=text/html,.txt=text/plain,.gif=image/gif,.jpg=image/jpeg,.oc2=data/c1chartx,.oc3=data/c1chart3dx", Values("MimeMap", "MimeMap"));
			Run("mimemap", "iisdefault", "delete", ".oc2=data/c1chartx");
			Assert.Equal(".htm=text/html,.txt=text/plain,.gif=image/gif,.jpg=image/jpeg,.oc3=data/c1chart3dx", Values("MimeMap", "MimeMap"));
			Assert.Equal("w3svc Running", W3svc);
		}

		[Fact]
		public void MimemapOnASiteLeavesTheServerMapAlone()
		{
			Run("mimemap", "IIS://localhost/W3SVC/1/Root", "add", ".oc2=data/c1chartx");
			Assert.Equal(".oc2=data/c1chartx", Values("W3SVC/1/Root", "MimeMap"));
			Assert.Equal(".htm=text/html,.txt=text/plain,.gif=image/gif,.jpg=image/jpeg", Values("MimeMap", "MimeMap"));
		}

		[Fact]
		public void WithoutW3svcNothingChanges()
		{
			File.WriteAllText(Path.Combine(state, "Services.txt"), "");
			Assert.Empty(Run("create", "iisdefault", "WebChart8", dir, "default"));
			Assert.Null(Key("W3SVC/1/Root/WebChart8"));
			Assert.False(Directory.Exists(dir));
		}

		[Fact]
		public void StoppedW3svcStaysStopped()
		{
			// The program starts only a service that it stopped itself, so the metabase is written
			// but w3svc is left stopped.
			File.WriteAllText(Path.Combine(state, "Services.txt"), "w3svc Stopped\n");
			Run("create", "iisdefault", "WebChart8", dir, "default");
			Assert.NotNull(Key("W3SVC/1/Root/WebChart8"));
			Assert.Equal("w3svc Stopped", W3svc);
		}

		[Theory]
		[InlineData("Invalid call, parent, vdirname and dirpath are not optional", "create", "iisdefault", "WebChart8")]
		[InlineData("Invalid call, parent and vdirname are not optional", "delete", "iisdefault")]
		[InlineData("Invalid call, parent, mimeop and mimeentry are not optional", "mimemap", "iisdefault", "add")]
		[InlineData("C1VirtualDirectory.exe [create|delete|mimemap]", "remove", "iisdefault", "WebChart8")]
		public void MistakesShowTheUsageAndChangeNothing(string heading, params string[] args)
		{
			// The whole metabase text is compared, so any write at all, even an unchanged rewrite,
			// would fail the test.
			string before = File.ReadAllText(Path.Combine(state, "MetaBase.xml"));
			List<string> boxes = Run(args);
			Assert.Single(boxes);
			Assert.StartsWith(heading, boxes[0]);
			Assert.Contains("(Version: 1.0.0.0)", boxes[0]);
			Assert.Equal(before, File.ReadAllText(Path.Combine(state, "MetaBase.xml")));
		}

		[Fact]
		public void ErrorsAreShownOnlyWhenVerbose()
		{
			Assert.Empty(Run("create", "IIS://localhost/W3SVC/9/Root", "X", dir));
			List<string> boxes = Run("-verbose", "create", "IIS://localhost/W3SVC/9/Root", "X", dir);
			Assert.Single(boxes);
			Assert.Contains("W3SVC/9/Root", boxes[0]);
			Assert.Null(Key("W3SVC/9/Root/X"));
			Assert.Equal("w3svc Running", W3svc);
		}
	}
}
