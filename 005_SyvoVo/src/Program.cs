using System.ServiceProcess;

namespace SyvoVo
{
    static class Program
    {
        /// <summary>
        /// The service host starts here.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new SyvoVo());
        }
    }
}
