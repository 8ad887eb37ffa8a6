using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace LMaxFeeder.Models
{
    /// <summary>
    /// The saved login, kept in login.xml beside the executable. Login and Password are held
    /// encoded; callers decode them for use.
    /// </summary>
    public class LoginModel : BaseModel
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }

        static string getPath()
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(folder, "login.xml");
        }

        /// <summary>
        /// With no saved file yet, a new empty model is returned.
        /// </summary>
        public static LoginModel Load()
        {
            string path = getPath();
            if (!File.Exists(path))
                return new LoginModel();
            using (var stream = File.OpenRead(path))
                return (LoginModel)new XmlSerializer(typeof(LoginModel)).Deserialize(stream);
        }

        public void Save()
        {
            using (var stream = File.Create(getPath()))
                new XmlSerializer(typeof(LoginModel)).Serialize(stream, this);
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes, so the file does not hold the text as typed.
        /// </summary>
        public static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        }

        /// <summary>
        /// Null or "" gives "".
        /// </summary>
        public static string Decode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
