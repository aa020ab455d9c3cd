/*
 * Tests layer view models against a real PerseusProject tree. Moves above, below and into a group
 * change the project's Layers lists, a lock taken from LayerLockService blocks dragging, and a
 * group view model lists its own layers as child view models. ZStackBrowserViewModel is also
 * tested for the plane it picks and clamps when image stacks arrive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Services;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;
using Rendario.Applications.Perseus.Views.Tests.Model;
using Xunit;

namespace Rendario.Applications.Perseus.Views.Tests.ViewModels
{
    public class ViewModelTests
    {
        [Fact]
        public void DroppingLayersMovesThemInTheProjectTree()
        {
            var project = new PerseusProject();
            var group = new LayerGroup("group");
            TileLayer a = TileLayerTests.CreateTileLayer(), b = TileLayerTests.CreateTileLayer(), c = TileLayerTests.CreateTileLayer();
            project.Layers.Add(a);
            project.Layers.Add(group);
            project.Layers.Add(b);
            group.Layers.Add(c);
            var locks = new LayerLockService();
            // A fresh view model wraps a layer on each use; this works because every move is
            // checked on the project's lists, not on the view models.
            Func<ILayer, LayerViewModelBase> vm = l => new LayerViewModelBase(l, project, locks);
            var groupVm = new LayerGroupViewModel(group, project, locks);

            // The tree starts as [a, group, b]; moving b above a puts it before a, giving [b, a,
            // group].
            vm(b).MoveToAboveLayer(vm(a));
            Assert.Equal(new ILayer[] { b, a, group }, project.Layers);

            // Moving b below c takes it out of the project list and puts it after c inside the
            // group.
            vm(b).MoveToBelowLayer(vm(c));
            Assert.Equal(new ILayer[] { c, b }, group.Layers);

            // Dropping a on the group view model puts a first in the group and leaves only the
            // group at the top level.
            groupVm.MoveLayer(vm(a));
            Assert.Equal(new ILayer[] { a, c, b }, group.Layers);
            Assert.Equal(new ILayer[] { group }, project.Layers);

            // While the lock taken for c's Guid is held, c is neither a drag source nor a drop
            // target; disposing the lock restores dragging.
            using (locks[c.Guid].Take())
            {
                Assert.False(vm(c).ValidDragSource);
                Assert.False(vm(c).ValidDropTarget);
            }
            Assert.True(vm(c).ValidDragSource);
        }

        [Fact]
        public void AGroupShowsItsOwnLayersAsChildrenThatMoveInTheProject()
        {
            var project = new PerseusProject();
            LayerGroup group = new LayerGroup("group"), inner = new LayerGroup("inner");
            TileLayer tiles = TileLayerTests.CreateTileLayer();
            project.Layers.Add(group);
            group.Layers.Add(tiles);
            group.Layers.Add(inner);

            // The children come from the group's own Layers, in the same order.
            List<LayerViewModelBase> children = new LayerGroupViewModel(group, project, new LayerLockService()).Layers.ToList();

            Assert.Equal(new ILayer[] { tiles, inner }, children.Select(child => child.Layer));
            // IsType checks the exact type, so a plain layer gets the base view model while a
            // group gets a LayerGroupViewModel.
            Assert.IsType<LayerViewModelBase>(children[0]);
            Assert.Same(inner, ((LayerGroupViewModel)children[1]).LayerGroup);
            // Calling MoveLayer on the inner group's view model moves the tiles into that inner
            // group.
            children[1].MoveLayer(children[0]);
            Assert.Equal(new ILayer[] { tiles }, inner.Layers);
        }

        [Fact]
        public void NewImageStacksAreAnnouncedAndShownFromTheirMiddlePlane()
        {
            var viewModel = new ZStackBrowserViewModel();
            int refreshed = 0;
            var changed = new List<string>();
            viewModel.ImageStacksRefreshed += (s, e) => refreshed++;
            viewModel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Nine stacks of three planes each, where plane p of stack i holds "a", "b" or "c"
            // followed by i.
            viewModel.SetImageStacks(Enumerable.Range(0, 9).Select(i =>
                new TileImageStack(new PointF(i, i), new SizeF(10, 10), new List<object> { "a" + i, "b" + i, "c" + i })));

            Assert.Equal(1, refreshed);
            // With three planes, the first plane shown is the middle one, index 1, so image 4 is
            // "b4".
            Assert.Equal(1, viewModel.CurrentPlane);
            Assert.Equal("b4", viewModel.CurrentImages[4]);
            // Out-of-range planes are clamped: 7 becomes the last plane, 2, and -3 becomes 0, from
            // which one step up gives 1.
            viewModel.CurrentPlane = 7;
            Assert.Equal(2, viewModel.CurrentPlane);
            viewModel.CurrentPlane = -3;
            Assert.Equal(0, viewModel.CurrentPlane);
            viewModel.StepPlaneUpCommand.Execute(null);
            Assert.Equal(1, viewModel.CurrentPlane);
            Assert.Contains("CurrentImages", changed);
        }
    }
}
