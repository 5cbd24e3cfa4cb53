/*
 * Holds an address, user name and password that are set once through the constructor and then only
 * read through properties, so an instance cannot change after it is built.
 */
namespace VelnoNia
{
    public class Credentials
    {
        readonly string _ipaddress;
        readonly string _username;
        readonly string _password;

        public Credentials(string iPAddress, string userName, string password)
        {
            this._ipaddress = iPAddress;
            this._username = userName;
            this._password = password;
        }

        public string IPAddress
        {
            get { return _ipaddress; }
        }

        public string UserName
        {
            get { return _username; }
        }

        public string Password
        {
            get { return _password; }
        }
    }
}
