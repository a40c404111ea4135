/*
 * Starts the program by passing its command-line arguments to SingleInstanceApp.Run.
 */
namespace App.Startup
{
	internal class Program
	{
		[System.STAThread]
		public static void Main(string[] e)
		{
			SingleInstanceApp p = new SingleInstanceApp();
			p.Run(e);
		}
	}
}
