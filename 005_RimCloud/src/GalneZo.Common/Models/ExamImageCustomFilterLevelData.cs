/*
 * Copies the id and integer filter level of an ExamImageCustomFilterLevel entity, built from its
 * id, into a transfer object; the parameterless constructor leaves both at zero.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ExamImageCustomFilterLevelData
    {
        public long ExamImageCustomFilterLevelId { get; set; }

        public int FilterLevel { get; set; }
        
        public ExamImageCustomFilterLevelData() { }

        public ExamImageCustomFilterLevelData(long examImageCustomFilterLevelId)
        {
            var examImageCustomFilterLevel = new ExamImageCustomFilterLevel(examImageCustomFilterLevelId);
            
            ExamImageCustomFilterLevelId = examImageCustomFilterLevel.ExamImageCustomFilterLevelId;
            FilterLevel = examImageCustomFilterLevel.FilterLevel;
        }
    }
}
