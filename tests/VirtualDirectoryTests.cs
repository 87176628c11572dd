using System.Collections.Generic;
using Xunit;

namespace Tests
{
	public class VirtualDirectoryTests
	{
		[Fact]
		public void NoArgumentsShowsUsageWithVersion()
		{
			List<string> boxes = Programs.Run(Programs.VirtualDirectory);
			Assert.Single(boxes);
			Assert.StartsWith("C1VirtualDirectory.exe [create|delete|mimemap]", boxes[0]);
			Assert.Contains("(Version: 1.0.0.0)", boxes[0]);
		}
	}
}
