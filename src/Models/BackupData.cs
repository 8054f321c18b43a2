/*
 * Pairs a running backup Task with the name of that backup.
 */
using System.Threading.Tasks;

namespace PelsaRel.Models
{
    public class BackupData
    {
        public Task BackupTask { get; set; }
        public string BackupName { get; set; }
    }
}
