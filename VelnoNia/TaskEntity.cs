/*
 * A settable record of an entity's uuid, type and name, with an empty constructor.
 */
namespace VelnoNia
{
    public class TaskEntity
    {
        public string uuid { get; set; }
        public string entityType { get; set; }
        public string entityName { get; set; }

        public TaskEntity() 
        {
        }
    }
}
