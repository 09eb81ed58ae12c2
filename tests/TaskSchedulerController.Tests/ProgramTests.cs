using TaskSchedulerController;
using Xunit;

public class ProgramTests
{
	[Fact]
	public void WrongArgumentCountPrintsUsage()
	{
		Assert.Equal(-1, Program.Main(new[] { "a" }));
	}
}
