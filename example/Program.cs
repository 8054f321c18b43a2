using System;
using System.Linq;
using PelsaRel;
using PelsaRel.Models;

namespace Example
{
    /// <summary>
    /// Registers this server with its first database, as the management form does, and prints
    /// what the API holds. Arguments: database server, name, user, password, units (e.g. 1,2).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var controller = ApplicationController.Instancia;
            if (controller.IsNewServer())
            {
                var units = args[4].Split(',').Select(int.Parse);
                controller.SaveServer(new DataBase(args[0], args[1], args[2], args[3], units));
            }

            var server = controller.Server;
            Console.WriteLine("server " + server.Id);
            foreach (var db in server.DataBases)
                Console.WriteLine($"database {db.Id}: {db.ToShow().Server} {db.ToShow().Name} units {string.Join(",", db.Unidades)}");
            foreach (var project in server.Projects)
                Console.WriteLine($"project {project.ClientProjectID}: {project.ProjectID} {project.GetType().Name} {project.CurrentVersion}");
        }
    }
}
