/*
 * Program entry point: runs the update check and returns its exit code.
 */
namespace update
{
    class Program
    {
        static int Main(string[] args)
        {

            Update.CheckUpdate();
            return Update.exitCode;
        }
    }
}
