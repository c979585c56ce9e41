// Stand-in for the CRM framework, which cannot be had here. A database is the text file
// databases/NAME.txt beside the program, with a "user name:password" line for each user.
using System;
using System.IO;
using System.Linq;
using System.Resources;

namespace Act.Framework
{
    public class ActFramework
    {
        private static readonly ResourceManager Messages = new ResourceManager("Act.Framework.Main", typeof(ActFramework).Assembly);

        public string DatabaseName { get; private set; }

        public void LogOn(string userName, string password, string databaseName)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "databases", databaseName + ".txt");
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(string.Format(Messages.GetString("DatabaseNotFound"), databaseName));
            }

            if (!File.ReadAllLines(file).Contains(userName + ":" + password))
            {
                throw new UnauthorizedAccessException(Messages.GetString("InvalidLogon"));
            }

            DatabaseName = databaseName;
        }

        public void LogOff()
        {
            DatabaseName = null;
        }
    }
}
