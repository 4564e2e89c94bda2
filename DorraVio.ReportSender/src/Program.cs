using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;

namespace DorraVio.ReportSender
{
    public static class Program
    {
        /// <summary>
        /// Starts the sender. Each line read from standard input looks for new packages at once;
        /// "exit" or the end of input stops it.
        /// </summary>
        public static void Main()
        {
            Logger logger = new Logger();
            NameValueCollection clients = (NameValueCollection)ConfigurationManager.GetSection("Clients");
            SenderProcessor processor = new SenderProcessor(
                clients.AllKeys.Select(t => new ClientInfo { ClientId = int.Parse(t), BaseAddress = clients[t] }).ToList(),
                new DataAccess(), ConfigurationManager.AppSettings, logger);
            processor.Start();

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
                processor.SignalUpdate();

            processor.Stop();
        }
    }
}
