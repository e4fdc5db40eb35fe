// Stand-in for the CA's registry of users (with their passwords and orders) and certificate templates,
// read from data.json beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CAWebApi.Model;

namespace CaServer
{
    public class UserRecord
    {
        public UserModel User { get; set; }
        public string Password { get; set; }
        public List<OrderModel> Orders { get; set; }
    }

    public class TemplateRecord : CertificateTemplateModel
    {
        public int ValidDays { get; set; }
        public List<string> KeyUsage { get; set; }
    }

    public class Data
    {
        public List<UserRecord> Users { get; set; }
        public List<TemplateRecord> Templates { get; set; }

        public static Data Load(string path)
        {
            return JsonSerializer.Deserialize<Data>(File.ReadAllText(path));
        }

        public TemplateRecord Template(string name)
        {
            return Templates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public UserRecord User(int id)
        {
            return Users.FirstOrDefault(u => u.User.UserId == id);
        }
    }
}
