// Stand-in for the VELTARA Sign Service executable, which cannot be had here. The updater reads
// its file version (1.0.0.0) as the installed version and starts it after a successful update.
class Program
{
    static void Main()
    {
        System.Console.WriteLine("VELTARA Sign Service (stand-in) started.");
    }
}
