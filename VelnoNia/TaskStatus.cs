/*
 * Mutable record of one task's outcome: status fields, error text, a success flag, a nullable
 * percentage that stays null when not set, and the raw JSON text.
 */
namespace VelnoNia
{
    public class TaskStatus
    {
        public string Uuid { get; set; }
        public string OperationType { get; set; }
        public string ProgressStatus { get; set; }
        public string Error { get; set; }
        public string ErrorDetail { get; set; }
        public bool Success { get; set; }
        public int? PercentageComplete { get; set; }
        public string TaskJsonResponse { get; set; }

        public TaskStatus() 
        { 
        }
    }
}
