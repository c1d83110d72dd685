/*
 * Extends the chart exam data built by the base constructor with an image count, tooth numbers and
 * a flag for images without teeth, each queried through ExamImage for this exam.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class OverviewExamData : ChartExamData
    {
        public bool HasOlderExams { get; set; }
        public bool HasNewerExams { get; set; }

        public OverviewExamData(long examId, bool useExternalIds) : this(new Exam(examId), useExternalIds) { }

        private OverviewExamData(Exam exam, bool useExternalIds) : base(exam, useExternalIds)
        {
            ExamImageCount = ExamImage.GetNonHiddenNonDeletedExamImageCountForExam(exam.ExamId);
            // Tooth numbers are fetched only for IntraoralXray and IntraoralColor exams; any other
            // category gets an empty array.
            ToothNumbers = exam.ExamCategory is ExamCategory.IntraoralXray or ExamCategory.IntraoralColor ? ExamImage.GetToothNumbersForExamImages(exam.ExamId) : new int[]{};
            // True only for IntraoralColor exams with at least one image lacking teeth; &&
            // short-circuits, so other categories skip the count query.
            ContainsImagesWithoutTeeth = exam.ExamCategory == ExamCategory.IntraoralColor && ExamImage.GetExamImageWithoutTeethCountForExam(exam.ExamId) > 0;
            CustomTemplate = exam.Template == DataAccess.Template.Custom ? new CustomTemplateData(exam.CustomTemplateId!.Value, useExternalIds) : null;
        }
    }
}
