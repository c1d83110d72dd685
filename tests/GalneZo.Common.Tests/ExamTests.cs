/*
 * Each test seeds a fresh organization, patient and exam with Seed.Office, adds the rows it needs
 * and calls the data-access methods directly against the shared PostgreSQL database. Because every
 * seed uses new rows, tests do not see each other's data, and assertions can compare exact id
 * lists.
 */
using System;
using System.Linq;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using Xunit;

namespace GalneZo.Common.Tests
{
    // The branches of the web jobs that the web tests do not take, and calls that no web job makes.
    [Collection("Database")]
    public class ExamTests
    {
        // GetImagesForDashboard with IncludeMouth and IncludeTeeth.
        [Fact]
        public void Dashboard_selects_mouth_images_without_teeth_and_images_of_the_teeth_asked_for()
        {
            var seed = Seed.Office();
            var teethImageId = seed.AddImage(seed.ExamId, new[] { 11, 12 });
            // An empty tooth list with the panoramic category makes this the only mouth-related
            // image; the teeth query for tooth 12 then matches only the image holding teeth 11 and
            // 12.
            var mouthImageId = seed.AddImage(seed.ExamId, new int[0], ImageCategory.Panoramic);

            Assert.Equal(new[] { mouthImageId }, ExamImage.GetDashboardMouthRelatedImagesForPatient(seed.PatientId));
            Assert.Equal(new[] { teethImageId }, ExamImage.GetDashboardTeethRelatedImagesForPatient(seed.PatientId, new[] { 12 }));
        }

        // GetDashboardTeethRelatedImagesForPatient without teeth, which the web job does not pass on.
        [Fact]
        public void Dashboard_selects_no_teeth_related_image_when_no_tooth_is_asked_for()
        {
            var seed = Seed.Office();
            seed.AddImage(seed.ExamId, new[] { 12 });

            // An empty tooth list yields nothing even though the patient has an image of tooth 12.
            Assert.Empty(ExamImage.GetDashboardTeethRelatedImagesForPatient(seed.PatientId, new int[0]));
        }

        // GetExamDataByPatientId without a page number and size.
        [Fact]
        public void The_exams_of_a_patient_are_all_listed_when_no_page_is_asked_for()
        {
            var seed = Seed.Office();
            var secondExamId = seed.AddExam(ExamCategory.IntraoralXray, Template.None, null);

            // A window of one day either side of now takes in both exams; null page number and
            // size return them all.
            var examIds = Exam.GetExamDataByPatientId(seed.PatientId, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), null, null);
            // The ids are sorted before comparing, which expects the seed's exam to have the
            // smaller id than the one added later.
            Assert.Equal(new[] { seed.ExamId, secondExamId }, examIds.OrderBy(id => id));
        }

        // The image reports filtered by a part of the justification.
        [Fact]
        public void Image_reports_select_the_images_whose_justification_holds_the_text_asked_for()
        {
            var seed = Seed.Office();
            var imageId = seed.AddImage(seed.ExamId, new[] { 36 });
            ExamImageJustification.AddExamImageJustification(seed.OrganizationId, seed.LocationId, imageId, "deep caries");
            var (from, to) = (DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1));

            // "caries" is only part of the stored justification "deep caries", yet all three
            // queries return the image; "fracture" below returns none.
            Assert.Equal(new[] { imageId }, ExamImage.GetImageIdsByLocationId(seed.OrganizationId, null, null, null, null, "caries", from, to));
            // ExamImageID comes back as a long in each row, hence the cast.
            Assert.Equal(new[] { imageId }, ExamImage.GetImagesByLocationId(seed.OrganizationId, null, null, null, null, null, "caries", from, to, 1, 10).Select(row => (long)row["ExamImageID"]));
            Assert.Equal(new[] { imageId }, ExamImage.GetImagesByLocationIdWithoutGrade(seed.OrganizationId, null, null, null, null, "caries", from, to, 1, 10).Select(row => (long)row["ExamImageID"]));
            Assert.Empty(ExamImage.GetImageIdsByLocationId(seed.OrganizationId, null, null, null, null, "fracture", from, to));
        }

        // GetAllExamsForView of an exam taken with a custom template.
        [Fact]
        public void An_exam_with_a_custom_template_is_viewed_with_it()
        {
            var seed = Seed.Office();
            var customTemplateId = CustomTemplate.AddCustomTemplate(seed.OrganizationId, seed.LocationId, seed.OnlineUserId, ExamCategory.IntraoralXray, "Kids BW", null, "{}", "[[1,2]]");

            // The exam built with a custom template reports "Custom" and that template's id; the
            // seed's own exam, made with Template.None, has no custom template.
            var exam = new ViewExamData(seed.AddExam(ExamCategory.IntraoralXray, Template.Custom, customTemplateId), false);
            Assert.Equal(("Custom", customTemplateId), (exam.Template, exam.CustomTemplate.CustomTemplateId));
            Assert.Null(new ViewExamData(seed.ExamId, false).CustomTemplate);
        }

        // PostgreSQL's COUNT is a bigint.
        [Fact]
        public void Custom_templates_of_an_organization_are_counted()
        {
            var seed = Seed.Office();
            CustomTemplate.AddCustomTemplate(seed.OrganizationId, seed.LocationId, seed.OnlineUserId, ExamCategory.IntraoralXray, "Kids BW", null, "{}", "[[1,2]]");

            // The new organization has exactly one template, so with no filters the total is 1.
            Assert.Equal(1, CustomTemplate.GetCustomTemplatesTotalByOrganizationId(seed.OrganizationId, null, null, null));
        }

        // SetExamImageGrade with "U" and SetExamImageJustification without a justification.
        [Fact]
        public void Grade_and_justification_are_deleted()
        {
            var seed = Seed.Office();
            var imageId = seed.AddImage(seed.ExamId, new[] { 36 });
            // The id returned by the add goes straight to the delete, so the grade exists only
            // briefly.
            ExamImageGrade.DeleteExamImageGrade(ExamImageGrade.AddExamImageGrade(seed.OrganizationId, seed.LocationId, imageId, Grade.N, "blurred"));
            ExamImageJustification.AddExamImageJustification(seed.OrganizationId, seed.LocationId, imageId, "caries");
            ExamImageJustification.DeleteExamImageJustification(imageId);

            // The discarded out value is the id that would be found.
            Assert.False(ExamImageGrade.DoesExamImageGradeExist(imageId, out _));
            Assert.False(ExamImageJustification.DoesExamImageJustificationExist(imageId));
        }
    }
}
