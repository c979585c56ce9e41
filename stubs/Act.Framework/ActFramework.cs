// Stand-in for the CRM framework that the service logs users on through (not served here). A
// database is a text file databases/NAME.txt beside the program, one "user name:password" line a user.
using System;
using System.IO;
using System.Linq;
using System.Resources;

namespace Act.Framework
{
    public class ActFramework
    {
        private static readonly ResourceManager Messages = new ResourceManager("Act.Framework.Main", typeof(ActFramework).Assembly);

        public bool IsLoggedOn { get; private set; }

        /// <summary>
        /// Throws FileNotFoundException for an unknown database and UnauthorizedAccessException for an
        /// unknown user or a wrong password.
        /// </summary>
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

            IsLoggedOn = true;
        }

        public void LogOff()
        {
            IsLoggedOn = false;
        }
    }
}
