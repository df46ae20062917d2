/*
 * Tests QseNode's lazy loading of children on first expand and its three-state check boxes, with
 * no Revit model involved.
 */
using System.Collections.Generic;
using velmenix.qse;
using Xunit;

namespace QseTests
{
    public class QseNodeTests
    {
        /// <summary>
        /// SetLazy installs one dummy child; the first expand calls the loader with the node, and
        /// FulfillLazyLoad swaps the dummy for real children, setting their Parent and a Level one
        /// deeper. Collapsing and expanding again does not call the loader a second time.
        /// </summary>
        [Fact]
        public void LazyNode_LoadsOnFirstExpand_AndChildrenTakeTheNextLevel()
        {
            var expanded = new List<QseNode>();
            var category = new QseNode("Walls", isDummy: false);
            category.SetLazy(expanded.Add, "Loading parameters…");

            Assert.True(category.IsLazy);
            Assert.True(Assert.Single(category.Children).IsDummy);

            category.IsExpanded = true;
            Assert.Equal(new[] { category }, expanded);

            var parameter = new QseNode("Mark", isDummy: false);
            category.FulfillLazyLoad(new[] { parameter });
            parameter.FulfillLazyLoad(new[] { new QseNode("A", isDummy: false) });

            Assert.False(category.IsLazy);
            Assert.Same(category, parameter.Parent);
            Assert.Equal(1, parameter.Level);
            Assert.Equal(2, parameter.Children[0].Level);
            category.IsExpanded = false;
            category.IsExpanded = true;
            Assert.Single(expanded);
        }

        /// <summary>
        /// Unchecking one of two children makes the parent indeterminate (null), unchecking both
        /// makes it false; checking the parent pushes true down to every child, and ResetChecked
        /// clears the node and its children.
        /// </summary>
        [Fact]
        public void CheckBoxes_PropagateDownAndUp_AndResetClearsAll()
        {
            var category = new QseNode("Walls", isDummy: false);
            category.SetLazy(_ => { }, "Loading…");
            category.IsChecked = true;
            var a = new QseNode("A", isDummy: false);
            var b = new QseNode("B", isDummy: false);
            category.FulfillLazyLoad(new[] { a, b });

            // Children loaded under a checked node come in checked.
            Assert.True(a.IsChecked);
            Assert.True(b.IsChecked);

            b.IsChecked = false;
            Assert.Null(category.IsChecked);
            a.IsChecked = false;
            Assert.False(category.IsChecked);

            category.IsChecked = true;
            Assert.True(a.IsChecked == true && b.IsChecked == true);

            category.ResetChecked();
            Assert.False(category.IsChecked);
            Assert.False(a.IsChecked);
            Assert.False(b.IsChecked);
        }
    }
}
