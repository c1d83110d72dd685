/*
 * Copies an ExamImageGrade entity, built from its id, into a transfer object, turning the grade
 * into its string form and keeping the owning image id numeric.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ExamImageGradeData
    {
        public long ExamImageGradeId { get; set; }
        public long ExamImageId { get; set; }
        public string Grade { get; set; }
        public string Comment { get; set; }

        public ExamImageGradeData() { }

        public ExamImageGradeData(long examImageGradeId)
        {
            var examImageGrade = new ExamImageGrade(examImageGradeId);
            
            ExamImageGradeId = examImageGrade.ExamImageGradeId;
            ExamImageId = examImageGrade.ExamImageId;
            Grade = examImageGrade.Grade.ToString();
            Comment = examImageGrade.Comment;
        }
    }
}
