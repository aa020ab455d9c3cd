/*
 * Checks that lengths and angles keep their value as they convert between the unit library, the
 * base types and the stage quantities. Also checks that a project's AllLayers search reaches
 * layers inside groups and leaves out hidden ones when asked.
 */
using System;
using System.Linq;

using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Services;
using Rendario.Applications.Perseus.Views.Interfaces;
using Rendario.Types;
using Xunit;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using QLength = Rendario.Common.Quantities.Length;

namespace Rendario.Applications.Perseus.Views.Tests.Model
{
    public class ModelRulesTests
    {
        [Fact]
        public void LengthsConvertBetweenTheThreeFamilies()
        {
            // 250 µm is stored as 250e-6 m, so each conversion below must read back 0.25 mm or
            // 250e-6 m.
            var length = new Length(250, LinearUnit.Micrometers);

            BaseLength baseLength = length.ToBase();
            Length back = baseLength;
            QLength quantity = baseLength;

            Assert.Equal(250, baseLength.Micrometers, 9);
            Assert.Equal(0.25, back.GetValue(LinearUnit.Millimeters), 12);
            Assert.Equal(250e-6, ((Length)quantity).RawValue, 12);
            Assert.Equal(250e-6, ((QLength)length).Value, 12);
            // The sum is 500e-6 m, and dividing it by 1e-3 m gives the plain number 0.5.
            Assert.Equal(0.5, (length + length) / new Length(1, LinearUnit.Millimeters), 12);
            // Negation gives -250e-6 m, and comparing with a double compares the metre value with
            // 0.
            Assert.True(-length < 0);
            // 0.00025 m and 0.25 mm are both below 1, so the formatter falls through to µm.
            Assert.Equal("250 µm", length.ToString("0"));
            Assert.Equal("1.5 mm", new Length(1.5, LinearUnit.Millimeters).ToString("0.0"));
        }

        [Fact]
        public void AnglesConvertBetweenRadiansAndDegrees()
        {
            var stageAngle = new Rendario.Common.Quantities.Angle(90, Rendario.Common.Quantities.AngleUnit.Degrees);

            // The cast reads the stage angle's value as radians (π/2) and stores it as 90 degrees.
            Angle angle = (Angle)stageAngle;
            // 90 degrees plus π/2 radians adds 90 + 90, which the test expects as 180 degrees.
            Rendario.Applications.Perseus.Base.Types.Angle baseAngle = angle + new Angle(Math.PI / 2, AngleUnit.Radians);

            Assert.Equal(Math.PI / 2, (double)stageAngle, 12);
            Assert.Equal(90, angle.RawValue, 9);
            Assert.Equal(180, baseAngle.Degrees, 9);
            Assert.Equal(AngleUnit.Degrees, angle.DefaultUnit);
        }

        [Fact]
        public void AllLayersFindsLayersInsideGroupsAndSkipsHiddenOnesOnRequest()
        {
            var project = new PerseusProject();
            var group = new LayerGroup("group") { Visible = false };
            var inner = TileLayerTests.CreateTileLayer();
            var outer = TileLayerTests.CreateTileLayer();
            group.Layers.Add(inner);
            project.Layers.Add(group);
            project.Layers.Add(outer);

            // With false, the hidden group is still searched, giving inner then outer in that
            // order. With true, the test expects the hidden group's inner layer to be left out.
            Assert.Equal(new[] { inner, outer }, project.AllLayers<TileLayer>(false));
            Assert.Equal(new[] { outer }, project.AllLayers<TileLayer>(true));
            Assert.Equal(new ILayer[] { group }, project.AllLayers<LayerGroup>(false).Cast<ILayer>());
        }
    }
}
