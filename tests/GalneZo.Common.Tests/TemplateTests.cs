using System.Linq;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using Xunit;

namespace GalneZo.Common.Tests
{
    [Collection("Database")]
    public class TemplateTests
    {
        [Fact]
        public void Custom_templates_are_added_changed_hidden_and_shown_with_their_exams()
        {
            var seed = Seed.Office();
            var customTemplateId = CustomTemplate.AddCustomTemplate(seed.OrganizationId, seed.LocationId, seed.OnlineUserId, ExamCategory.IntraoralXray, "Kids BW", null, "{}", "[[1,2]]");
            CustomTemplate.UpdateCustomTemplate(customTemplateId, ExamCategory.IntraoralXray, "Kids bitewings", "D0272", "{\"x\":1}", "[[1,2],[3]]");
            CustomTemplate.SetIsHiddenForCustomTemplate(customTemplateId, true);

            var data = new CustomTemplateData(customTemplateId, false);
            Assert.Equal(("Kids bitewings", "D0272", "[[1,2],[3]]", true), (data.Name, data.ProcedureCode, data.Template, data.IsHidden));
            Assert.Equal(seed.OnlineUserId.ToString(), data.OnlineUserId);
            Assert.Empty(CustomTemplate.GetCustomTemplatesByOrganizationId(seed.OrganizationId));
            CustomTemplate.SetIsHiddenForCustomTemplate(customTemplateId, false);
            Assert.Equal(new[] { customTemplateId }, CustomTemplate.GetCustomTemplatesByOrganizationId(seed.OrganizationId));
            Assert.Equal(seed.OrganizationId, CustomTemplate.GetOrganizationIdForCustomTemplate(customTemplateId));

            var examId = seed.AddExam(ExamCategory.IntraoralXray, Template.Custom, customTemplateId);
            var exam = new ViewExamData(examId, false);
            Assert.Equal("Custom", exam.Template);
            Assert.Equal(customTemplateId, exam.CustomTemplate.CustomTemplateId);
            Assert.Null(new ExamData(seed.ExamId, false).CustomTemplate);
        }

        [Fact]
        public void Template_orders_are_kept_for_standard_and_custom_templates()
        {
            var seed = Seed.Office();
            var customTemplateId = CustomTemplate.AddCustomTemplate(seed.OrganizationId, seed.LocationId, seed.OnlineUserId, ExamCategory.IntraoralXray, "Mine", null, "{}", "[]");
            var standardOrderId = CustomTemplateOrder.AddCustomTemplateOrder(seed.OrganizationId, seed.LocationId, Template.BitewingFour, "BW4", new[] { 3, 1, 2, 4 });
            var customOrderId = CustomTemplateOrder.AddCustomTemplateOrder(seed.OrganizationId, seed.LocationId, customTemplateId, "Mine", new[] { 2, 1 });

            var standard = new CustomTemplateOrderData(standardOrderId);
            Assert.Equal(("BitewingFour", (long?)null), (standard.Template, standard.CustomTemplateId));
            Assert.Equal(new[] { 3, 1, 2, 4 }, standard.CustomOrder);
            var custom = new CustomTemplateOrderData(customOrderId);
            Assert.Equal(("Custom", customTemplateId), (custom.Template, custom.CustomTemplateId));
            Assert.Equal(new[] { standardOrderId }, CustomTemplateOrder.GetCustomTemplateOrdersByLocationId(seed.LocationId, Template.BitewingFour));
            Assert.Equal(new[] { customOrderId }, CustomTemplateOrder.GetCustomTemplateOrdersByLocationId(seed.LocationId, customTemplateId));
            Assert.Equal(new[] { standardOrderId, customOrderId }, CustomTemplateOrder.GetCustomTemplateOrdersByOrganizationId(seed.OrganizationId).OrderBy(i => i));

            CustomTemplateOrder.DeleteCustomTemplateOrder(standardOrderId);
            Assert.Empty(CustomTemplateOrder.GetCustomTemplateOrdersByLocationId(seed.LocationId, Template.BitewingFour));
        }

        [Fact]
        public void Favorite_procedures_are_kept_per_location_and_custom_template()
        {
            var seed = Seed.Office();
            var customTemplateId = CustomTemplate.AddCustomTemplate(seed.OrganizationId, seed.LocationId, seed.OnlineUserId, ExamCategory.IntraoralXray, "FMX", null, "{}", "[]");
            var plainId = FavoriteProcedure.AddFavoriteProcedure(seed.OrganizationId, seed.LocationId, "Pano", "D0330", null);
            var templatedId = FavoriteProcedure.AddFavoriteProcedure(seed.OrganizationId, seed.LocationId, "FMX", null, customTemplateId);

            Assert.Null(new FavoriteProcedureData(plainId).CustomTemplateId);
            var templated = new FavoriteProcedureData(templatedId);
            Assert.Equal((customTemplateId, string.Empty), (templated.CustomTemplateId.Value, templated.ProcedureCode));
            Assert.Equal(new[] { plainId, templatedId }, FavoriteProcedure.GetFavoriteProceduresByLocationId(seed.LocationId).OrderBy(i => i));
            Assert.Equal(new[] { templatedId }, FavoriteProcedure.GetFavoriteProceduresByCustomTemplateId(customTemplateId));
            Assert.Equal(seed.OrganizationId, FavoriteProcedure.GetOrganizationIdForFavoriteProcedure(plainId));

            FavoriteProcedure.DeleteFavoriteProcedure(plainId);
            Assert.Equal(new[] { templatedId }, FavoriteProcedure.GetFavoriteProceduresByLocationId(seed.LocationId));
        }
    }
}
