using System.IO;

static class Run
{
	/// <summary>
	/// Runs the program's start and returns its exit code and what it printed.
	/// </summary>
	public static (int Code, string Output) Main(params string[] args)
	{
		TextWriter console = System.Console.Out;
		StringWriter output = new StringWriter();
		System.Console.SetOut(output);
		try
		{
			return (Program.Main(args), output.ToString());
		}
		finally
		{
			System.Console.SetOut(console);
		}
	}
}
