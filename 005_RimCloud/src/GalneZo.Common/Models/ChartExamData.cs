/*
 * Extends the base exam data with image counts and tooth numbers, read through ExamImage queries
 * keyed by the exam's id, all at construction time.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ChartExamData : ExamData
    {
        public int[] ToothNumbers { get; set; }
        public int ExamImageCount { get; set; }
        public bool ContainsImagesWithoutTeeth { get; set; }

        public ChartExamData(Exam exam, bool useExternalIds) : base(exam, useExternalIds)
        {
            ExamImageCount = exam.ExamCategory is ExamCategory.ThreeDeeModel or ExamCategory.ThreeDeeVolume ? ExamImage.GetNonHiddenNonDeletedExamImageCountForExam(exam.ExamId) : ExamImage.GetNonDeletedExamImageCountForExam(exam.ExamId);
            ToothNumbers = ExamImage.GetToothNumbersForExamImages(exam.ExamId);
            // The count query runs only for IntraoralColor exams; every other category reports
            // false.
            ContainsImagesWithoutTeeth = exam.ExamCategory == ExamCategory.IntraoralColor && ExamImage.GetExamImageWithoutTeethCountForExam(exam.ExamId) > 0;
        }
    }
}
