using CGSSDataTransfer.Biz;
using MyLibrary;

namespace CGSSDataTransfer.Schedule
{
    /// <summary>The scheduled run: uploads, cancellations and the status poll of one year (the first argument).</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            new CGSSDataTransferBiz01().DoCGSSschedule(ConfigExt.GetConnectionString("SqlDbConnStr"), int.Parse(args[0]));
        }
    }
}
