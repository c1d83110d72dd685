/*
 * Copies the id and justification text of an ExamImageJustification entity, built from the given
 * id, into a transfer object; the empty constructor leaves both unset.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ExamImageJustificationData
    {
        public long ExamImageJustificationId { get; set; }

        public string Justification { get; set; }

        public ExamImageJustificationData() { }

        public ExamImageJustificationData(long examImageJustificationID)
        {
            var examImageJustification = new ExamImageJustification(examImageJustificationID);

            ExamImageJustificationId = examImageJustification.ExamImageJustificationId;
            Justification = examImageJustification.Justification;
        }
    }
}
