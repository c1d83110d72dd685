using System;
using System.Linq;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using Xunit;

namespace GalneZo.Common.Tests
{
    [Collection("Database")]
    public class ExamTests
    {
        [Fact]
        public void Exams_are_listed_renamed_redated_hidden_reassigned_and_deleted()
        {
            var seed = Seed.Office();
            var photoExamId = seed.AddExam(ExamCategory.IntraoralColor, Template.None, null);
            var olderExamId = seed.AddExam(ExamCategory.IntraoralXray, Template.BitewingFour, null);
            Exam.SetExamDate(olderExamId, new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            Exam.SetExamName(olderExamId, "Bitewings");
            seed.AddImage(seed.ExamId, new[] { 11 });

            var older = new Exam(olderExamId);
            Assert.Equal("Bitewings", older.Name);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), older.ExamDate);
            Assert.Equal(DateTimeKind.Utc, older.ExamDate.Kind);
            Assert.Null(older.CustomTemplateId);
            Assert.Equal(olderExamId, Exam.GetExamsByPatientId(seed.PatientId).Last());
            Assert.Equal(new[] { seed.ExamId, olderExamId }, Exam.GetExamsByPatientId(seed.PatientId, ExamCategory.IntraoralXray).OrderBy(i => i));
            Assert.Equal(new[] { seed.ExamId }, Exam.GetAttachableExamsByPatientId(seed.PatientId));

            Exam.SetIsDeletedForExam(photoExamId, true);
            Assert.True(new Exam(photoExamId).IsDeleted);
            Assert.DoesNotContain(photoExamId, Exam.GetNonHiddenExamsByPatientId(seed.PatientId));
            Assert.Contains(photoExamId, Exam.GetExamsByPatientId(seed.PatientId));

            var examData = new OverviewExamData(seed.ExamId, false);
            Assert.Equal("IntraoralXray", examData.Category);
            Assert.Equal(new[] { 11 }, examData.ToothNumbers);
            Assert.Equal(1, examData.ExamImageCount);

            var otherPatientId = Patient.AddPatient(seed.OrganizationId, "Per", null, "Pan", null, null, null, null, null);
            Exam.SetPatientIdForExam(olderExamId, otherPatientId);
            Assert.Equal(otherPatientId, Exam.GetPatientIdForExam(olderExamId));
            Assert.Equal(seed.OrganizationId, Exam.GetOrganizationIdForExam(olderExamId));
            Assert.True(Exam.DoExamsExist());
            Assert.Contains(Exam.GetPatientsWithExams(), row => (long)row["PatientID"] == otherPatientId);

            Exam.DeleteExam(olderExamId);
            Assert.False(Exam.DoesExamExist(olderExamId));
        }

        [Fact]
        public void Exam_images_are_added_listed_and_edited()
        {
            var seed = Seed.Office();
            var imageId = seed.AddImage(seed.ExamId, new[] { 11, 12 });
            var templateImageId = ExamImage.AddTemplateExamImage(seed.OrganizationId, seed.LocationId, seed.OnlineUserId, seed.PatientId, seed.ExamId,
                ImageCategory.Panoramic, AcquisitionDevice.Simulation, Rotation.Rotate90, true, false, Format.Jpeg, Format.Jpeg, Filter.ForPerio,
                new DateTime(2021, 6, 1, 8, 0, 0, DateTimeKind.Utc), "UTC", new int[0], "{}", "images/pan.jpg", 2000, 1000, "h2", "thumbnails/pan.jpg", 320, 160, 3, false);

            var image = new ExamImage(imageId);
            Assert.Equal(new[] { 11, 12 }, image.ToothNumbers);
            Assert.False(image.IsHidden || image.IsDeleted || image.IsFlipped || image.IsMirrored || image.IsInverted);
            Assert.Equal(1.0, image.Gamma);
            Assert.Null(image.TemplateIndex);
            var templateImage = new ExamImage(templateImageId);
            Assert.Equal(3, templateImage.TemplateIndex);
            Assert.True(templateImage.IsMirrored);
            Assert.Equal(new DateTime(2021, 6, 1, 8, 0, 0, DateTimeKind.Utc), templateImage.AcquisitionDate);

            Assert.Equal(new[] { templateImageId, imageId }, ExamImage.GetExamImagesByExamId(seed.ExamId));
            Assert.Equal(new[] { 11, 12 }, ExamImage.GetToothNumbersForExamImages(seed.ExamId));
            Assert.Equal(new[] { imageId }, ExamImage.GetDashboardTodayImagesForPatient(seed.PatientId));
            Assert.Equal(new[] { templateImageId }, ExamImage.GetDashboardMouthRelatedImagesForPatient(seed.PatientId));
            Assert.Equal(new[] { imageId }, ExamImage.GetDashboardTeethRelatedImagesForPatient(seed.PatientId, new[] { 12 }));
            Assert.Equal(new[] { imageId, templateImageId }, ExamImage.GetPeekExamImagesForPatient(new[] { 12 }, seed.PatientId));
            Assert.Equal("images/pan.jpg", ExamImage.GetExamImagePathByExamImageId(templateImageId));
            Assert.Equal(seed.PatientId, ExamImage.GetExamImagePatientIdByExamImageId(imageId));
            Assert.Equal(seed.OrganizationId, ExamImage.GetOrganizationIdForExamImage(imageId));

            ExamImage.SetIsHiddenForExamImage(imageId, true);
            ExamImage.SetIsDeletedForExamImage(templateImageId, true);
            Assert.Equal(new[] { imageId }, ExamImage.GetHiddenExamImagesByExamId(seed.ExamId));
            Assert.Equal(new[] { templateImageId }, ExamImage.GetDeletedExamImagesByExamId(seed.ExamId));
            Assert.Empty(ExamImage.GetNonHiddenNonDeletedExamImagesByExamId(seed.ExamId));
            Assert.Equal(1, ExamImage.GetNonDeletedExamImageCountForExam(seed.ExamId));
            Assert.Equal(2, ExamImage.GetImagesCountByPatientId(seed.PatientId));

            ExamImage.SetGammaContrastForExamImage(imageId, 0.8, 12);
            ExamImage.SetBlackWhiteLevels(imageId, 10, 240);
            ExamImage.SetOneClickForExamImage(imageId, Rotation.Rotate180, Filter.ForEndo, true, false, 90, true, "[0]", null, null);
            ExamImage.SetTemplateIndexTransformation(imageId, 4, Rotation.Rotate270, true, true, null, null, null);
            ExamImage.SetAnnotationsForExamImage(imageId, "[1]");
            ExamImage.SetMeasurementsForExamImage(imageId, "[2]");
            ExamImage.SetCalibrationForExamImage(imageId, "[3]", 5.5, 0.02);
            ExamImage.SetTeethForExamImage(imageId, new[] { 21 });
            ExamImage.SetAnalysisIdForExamImage(imageId, "analysis-1");
            ExamImage.SetAcquisitionDate(imageId, new DateTime(2022, 2, 2, 0, 0, 0, DateTimeKind.Utc));
            image = new ExamImage(imageId);
            Assert.Equal((0.8, 12, (short)10, (short)240), (image.Gamma, image.Contrast, image.BlackLevel, image.WhiteLevel));
            Assert.Equal((Rotation.Rotate270, Filter.ForEndo, (short)90, true), (image.Rotation, image.Filter, image.AdditionalRotation, image.IsInverted));
            Assert.Equal(("[1]", "[2]", "[3]", 5.5, 0.02), (image.Annotations, image.Measurements, image.CalibrationLine, image.CalibrationValue, image.CalibratedPixelSize));
            Assert.Equal(new[] { 21 }, image.ToothNumbers);
            Assert.Equal(4, image.TemplateIndex);
            Assert.Equal("analysis-1", ExamImage.GetAnalysisIdForExamImage(imageId));
            Assert.Equal(new DateTime(2022, 2, 2, 0, 0, 0, DateTimeKind.Utc), image.AcquisitionDate);

            var otherPatientId = Patient.AddPatient(seed.OrganizationId, "Per", null, "Pan", null, null, null, null, null);
            ExamImage.SetPatientIdForExamImage(imageId, otherPatientId);
            Assert.Equal(new[] { imageId }, ExamImage.GetImagesByPatientId(otherPatientId));
            ExamImage.DeleteExamImage(imageId);
            Assert.Empty(ExamImage.GetImagesByPatientId(otherPatientId));
        }

        [Fact]
        public void Grades_justifications_and_custom_filter_levels_are_kept_one_per_image()
        {
            var seed = Seed.Office();
            var imageId = seed.AddImage(seed.ExamId, new[] { 36 });

            var gradeId = ExamImageGrade.AddExamImageGrade(seed.OrganizationId, seed.LocationId, imageId, Grade.N, "blurred");
            Assert.True(ExamImageGrade.DoesExamImageGradeExist(imageId, out var foundGradeId));
            Assert.Equal(gradeId, foundGradeId);
            ExamImageGrade.UpdateExamImageGrade(gradeId, Grade.A, "sharp");
            var grade = new ExamImageGradeData(gradeId);
            Assert.Equal(("A", "sharp"), (grade.Grade, grade.Comment));
            ExamImageGrade.DeleteExamImageGrade(gradeId);
            Assert.False(ExamImageGrade.DoesExamImageGradeExist(imageId, out _));

            ExamImageJustification.AddExamImageJustification(seed.OrganizationId, seed.LocationId, imageId, "caries");
            ExamImageJustification.UpdateExamImageJustification(imageId, "caries, 36");
            Assert.True(ExamImageJustification.DoesExamImageJustificationExist(imageId, out var justificationId));
            Assert.Equal("caries, 36", new ExamImageJustification(justificationId).Justification);
            Assert.Equal("caries, 36", ExamImageJustification.GetExamImageJustification(imageId));
            ExamImageJustification.DeleteExamImageJustification(imageId);
            Assert.False(ExamImageJustification.DoesExamImageJustificationExist(imageId));

            var filterLevelId = ExamImageCustomFilterLevel.AddExamImageCustomFilterLevel(seed.OrganizationId, seed.LocationId, imageId, 40);
            ExamImageCustomFilterLevel.UpdateExamImageCustomFilterLevel(filterLevelId, 70);
            Assert.True(ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(imageId, out var foundFilterLevelId));
            Assert.Equal(70, new ExamImageCustomFilterLevel(foundFilterLevelId).FilterLevel);
            ExamImageCustomFilterLevel.DeleteExamImageCustomFilterLevel(filterLevelId);
            Assert.False(ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(imageId, out _));
        }

        [Fact]
        public void Volume_workups_are_added_changed_and_deleted()
        {
            var seed = Seed.Office();
            var imageId = seed.AddImage(seed.ExamId, new int[0]);
            var workupId = VolumeWorkup.AddVolumeWorkup(seed.OrganizationId, seed.LocationId, imageId, "Implant 36", "{\"a\":1}");
            VolumeWorkup.SetVolumeWorkup(workupId, "Implant 46", "{\"a\":2}");

            var workup = new VolumeWorkup(workupId);
            Assert.Equal(("Implant 46", "{\"a\":2}"), (workup.Name, workup.Workup));
            Assert.Equal(new[] { workupId }, VolumeWorkup.GetVolumeWorkupsByExamImageId(imageId));
            Assert.Equal(seed.OrganizationId, VolumeWorkup.GetOrganizationIdForVolumeWorkups(workupId));
            VolumeWorkup.DeleteVolumeWorkup(workupId);
            Assert.Empty(VolumeWorkup.GetVolumeWorkupsByExamImageId(imageId));
        }

        [Fact]
        public void Audits_are_written_counted_and_deleted_with_the_patient()
        {
            var seed = Seed.Office();
            var auditId = Audit.AddAudit(seed.OrganizationId, seed.LocationId, seed.OnlineUserId, seed.PatientId, AuditAction.ExamAdded, "Europe/Oslo", null);
            Audit.AddAudit(seed.OrganizationId, seed.LocationId, seed.OnlineUserId, seed.PatientId, AuditAction.PatientImagesViewed, "Europe/Oslo", "viewed");

            var audit = new Audit(auditId);
            Assert.Equal(AuditAction.ExamAdded, audit.AuditAction);
            Assert.Equal(string.Empty, audit.AdditionalInfo);
            Assert.InRange(audit.AuditDate, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
            Assert.Equal(2, Audit.GetAuditsByPatientIdCount(seed.PatientId, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1)));
            Assert.Equal(auditId, Audit.GetAuditsByPatientId(seed.PatientId, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), 2, 1, null, null, null).Single());

            Audit.DeleteAuditsForPatient(seed.PatientId);
            Assert.Equal(0, Audit.GetAuditsByPatientIdCount(seed.PatientId, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1)));
        }
    }
}
