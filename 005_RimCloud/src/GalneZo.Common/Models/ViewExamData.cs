/*
 * Builds a view model of one exam on top of the chart exam data by loading the exam by id, then
 * filling in the online user's names, tooth numbers and any custom template.
 */
using System;
using System.Data.Common;
using System.Linq;
using GalneZo.Common.DataAccess;
using VistaDB.DDA;
using VistaDB.Provider;

namespace GalneZo.Common.Models
{
    public class ViewExamData : ChartExamData
    {
        /// <summary>
        /// Loads the Exam once and chains to the private constructor, so the base class and the
        /// lookups below share that same instance.
        /// </summary>
        public ViewExamData(long examId, bool useExternalIds) : this(new Exam(examId), useExternalIds) { }

        private ViewExamData(Exam exam, bool useExternalIds) : base(exam, useExternalIds)
        {
            OnlineUserData onlineUserData = new OnlineUserData(exam.OnlineUserId, useExternalIds);
            // Only the first and last names are copied from the loaded user data.
            OnlineUserData = new ViewOnlineUserData
            {
                FirstName = onlineUserData.FirstName,
                LastName = onlineUserData.LastName,
            };

            ExamCategory[] availableExamCategories = { ExamCategory.IntraoralXray, ExamCategory.IntraoralColor, ExamCategory.ThreeDeeVolume };
            // Tooth numbers are looked up only for these three categories; any other category gets
            // an empty array rather than null.
            ToothNumbers = availableExamCategories.Contains(exam.ExamCategory) ? ExamImage.GetToothNumbersForExamImages(ExamId) : new int[0];

            // Left null unless the exam uses a custom template.
            CustomTemplate = exam.Template == DataAccess.Template.Custom ? new CustomTemplateData(exam.CustomTemplateId.Value, useExternalIds) : null;
        }

        public ViewOnlineUserData OnlineUserData { get; set; }
    }

    public class ViewOnlineUserData
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class VolumeWorkupData
    {
        public long VolumeWorkupId { get; set; }
        public string Name { get; set; }
        public string Workup { get; set; }
    }
}
