namespace update
{
    class Program
    {
        static void Main(string[] args)
        {

            Update.CheckUpdate();
        }
    }
}
