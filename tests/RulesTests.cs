using Newtonsoft.Json;
using repoInterface;
using repoInterface.dataTypes.customTickets;
using System;
using System.Collections.Generic;
using Xunit;

namespace repoInterface.Tests
{
    /// <summary>
    /// The rules the jobs rest on that need no server.
    /// </summary>
    public class RulesTests
    {
        const string TemplateJson = @"{
            ""properties"": [
                { ""name"": ""Priority"", ""type"": ""oneOf"" },
                { ""name"": ""Pin"", ""type"": ""coords"", ""color"": {
                    ""property"": { ""module"": ""Safety"", ""name"": ""Level"" },
                    ""mapping"": [ { ""value"": ""High"", ""color"": [255, 0, 0] }, { ""default"": [0, 0, 255] } ] } }
            ],
            ""modules"": [ { ""name"": ""Safety"", ""properties"": [ { ""name"": ""Level"", ""type"": ""text"" } ] } ],
            ""config"": { ""status"": { ""values"": [ { ""name"": ""Open"", ""type"": ""open"" } ] }, ""pin"": { ""color"": [1, 2, 3] } }
        }";

        static CustomTicket Ticket(string json) => JsonConvert.DeserializeObject<CustomTicket>(json);

        [Fact]
        public void ConvertersReadEachKindOfToken()
        {
            var template = JsonConvert.DeserializeObject<CustomTicketTemplate>(TemplateJson);
            Assert.Equal(new List<int> { 1, 2, 3 }, ((TemplatePin)template.config.pin).color.mapping[0].@default);
            Assert.Equal("Level", template.properties[1].color.property.name);
            Assert.Equal(true, JsonConvert.DeserializeObject<TemplateConfig>(@"{ ""pin"": true }").pin);
            Assert.Equal(false, JsonConvert.DeserializeObject<TemplateConfig>(@"{ ""pin"": ""yes"" }").pin);
            Assert.Equal(false, JsonConvert.DeserializeObject<TemplateConfig>(@"{ ""pin"": null }").pin);
            Assert.Null(JsonConvert.DeserializeObject<TemplatePin>(@"{ ""color"": ""red"" }").color);

            var entry = JsonConvert.DeserializeObject<GroupEntry>(@"{ ""group"": { ""name"": ""Walls"" } }");
            Assert.Equal("Walls", entry.group.name);
            Assert.Null(JsonConvert.DeserializeObject<GroupEntry>(@"{ ""group"": ""g1"" }").group);
        }

        [Fact]
        public void PinColourFollowsTheMappedPropertyThenTheDefault()
        {
            var template = JsonConvert.DeserializeObject<CustomTicketTemplate>(TemplateJson);
            var pin = template.properties[1];
            Assert.Equal(new List<int> { 255, 0, 0 }, pin.DetermineColour(Ticket(@"{ ""modules"": { ""Safety"": { ""Level"": ""High"" } } }")));
            Assert.Equal(new List<int> { 0, 0, 255 }, pin.DetermineColour(Ticket(@"{ ""modules"": { ""Safety"": { ""Level"": ""Low"" } } }")));
            Assert.Equal(new List<int> { 0, 0, 255 }, template.GetDefaultPinColor(new CustomTicket()));
            Assert.Null(template.properties[0].DetermineColour(new CustomTicket()));
            pin.color.mapping.RemoveAt(1);
            Assert.Null(pin.DetermineColour(new CustomTicket()));
        }

        [Fact]
        public void TemplateLooksUpPinStatusAndProperties()
        {
            var template = JsonConvert.DeserializeObject<CustomTicketTemplate>(TemplateJson);
            Assert.Equal(Tuple.Create("Safety", "Level"), template.GetDefaultPinConditionalProperty());
            Assert.Equal("Open", template.GetCustomStatusValues()[0].name);
            Assert.True(template.HasDefaultPin());
            Assert.True(template.HasProperty("Safety", "Level"));
            Assert.False(template.HasProperty("Other", "Level"));
            Assert.False(template.HasProperty(null, "Level"));
            template.properties.RemoveAt(1);
            Assert.Null(template.GetDefaultPinConditionalProperty());
            Assert.Null(template.GetDefaultPinColor(new CustomTicket()));
        }

        [Fact]
        public void TicketReadsPropertiesFromTopLevelModulesAndJson()
        {
            var ticket = Ticket(@"{
                ""properties"": { ""Status"": ""Open"", ""Pin"": [1, 2, 3],
                    ""Default View"": { ""camera"": { ""position"": [0, 0, 0], ""forward"": [0, 0, 1], ""up"": [0, 1, 0] } } },
                ""modules"": { ""Safety"": { ""Level"": ""High"" } } }");
            Assert.Equal("Open", ticket.GetPropertyValue<string>("Status"));
            Assert.Equal("Open", ticket.GetPropertyValue<string>("Status", ""));
            Assert.Equal("High", ticket.GetPropertyValue<string>("Level", "Safety"));
            Assert.Null(ticket.GetPropertyValue<string>("Level", "Missing"));
            Assert.Null(ticket.GetPropertyValue<string>("Missing"));
            Assert.Equal(new List<double> { 1, 2, 3 }, ticket.GetDefaultPin());
            Assert.True(ticket.GetDefaultView().IsValid());
        }

        [Fact]
        public void ModelRolesUnitsAndPermissions()
        {
            var viewer = new Model { role = "viewer", units = "ft" };
            Assert.Equal(Units.FEET, viewer.Units);
            Assert.False(viewer.CanCreateTicket());
            Assert.False(viewer.CanCommentTicket());
            var commenter = new Model { role = "commenter", units = "unknown" };
            Assert.Equal(Units.METRES, commenter.Units);
            Assert.True(commenter.CanCommentTicket());
            Assert.False(commenter.CanUploadFile());
            Assert.True(new Model { role = "collaborator" }.CanUploadFile());
            Assert.Throws<Exception>(() => new Model { role = "owner" }.CanCreateTicket());
        }

        [Fact]
        public void ViewpointBecomesAViewAndChecksItsVectors()
        {
            var viewpoint = new Viewpoint
            {
                up = new List<double> { 0, 1, 0 },
                view_dir = new List<double> { 0, 0, 1 },
                position = new List<double> { 1, 2, 3 },
                orthographicSize = 4,
                clippingPlanes = new List<Clip> { new Clip { normal = new List<double> { 1, 0 } } }
            };
            var view = viewpoint.ToView();
            Assert.Equal(viewpoint.view_dir, view.camera.forward);
            Assert.Equal(4, view.camera.size);
            Assert.True(viewpoint.IsValid() && view.IsValid() && viewpoint.IsPerspective);
            Assert.False(viewpoint.AreClippingPlanesValid() || view.AreClippingPlanesValid());
            viewpoint.clippingPlanes[0].normal.Add(0);
            Assert.True(viewpoint.AreClippingPlanesValid());
            viewpoint.up.RemoveAt(0);
            viewpoint.clippingPlanes.Clear();
            Assert.False(viewpoint.IsValid() || viewpoint.AreClippingPlanesValid());
        }

        [Fact]
        public void OddMinorVersionIsDev()
        {
            var controller = new RepoController(RepoController.HostSoftware.TEST, "1", RepoController.PluginType.ISSUES, "1.0.0");
            Assert.True(controller.IsDevVersion("4.3.0"));
            Assert.False(controller.IsDevVersion("4.2.1"));
        }

        [Fact]
        public void ErrorMessageCarriesTheStatus()
        {
            Assert.Equal("Not found" + Environment.NewLine + "(404)",
                new RepoWebClientException(@"{ ""message"": ""Not found"", ""code"": ""NOT_FOUND"", ""status"": 404 }").Message);
            Assert.Equal("Not found", new RepoWebClientException(@"{ ""message"": ""Not found"" }").Message);
            Assert.Equal("Connection refused", new RepoWebClientException("Connection refused").Message);
        }
    }
}
