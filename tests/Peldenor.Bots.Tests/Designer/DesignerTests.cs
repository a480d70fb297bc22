/*
 * Builds a world in the designer form, moves a two-object selection by dragging, deletes one
 * object and saves the result as a user world. It then checks that the game setup form offers that
 * world and that GameSetup loads it with the edits applied.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Peldenor.Bots.AI;
using Peldenor.Bots.Controls;
using Peldenor.Bots.GameEngine;
using Peldenor.Bots.WorldDesigner;
using Xunit;

using DesignerForm = Peldenor.Bots.WorldDesigner.MainForm;

namespace Peldenor.Bots.Tests.Designer
{
    /// <summary>
    /// The world designer: a world made in it is offered and read by game setup.
    /// </summary>
    public class DesignerTests
    {
        [Fact]
        public void WorldMadeInDesignerIsOfferedAndReadByGameSetup()
        {
            using (DesignerForm form = new DesignerForm())
            {
                form.Show();
                ObjectBase rock = form.CreateObject("Rock01", new Vector(5, 1, 5));
                ObjectBase tree = form.CreateObject("TreeMedium", new Vector(-5, 0, -5));
                SelectedObjectGroup group = new SelectedObjectGroup(rock);
                group.AddObject(tree);
                form.AddObjects(group);

                // Dragged by the rock onto the ground: the group moves by (10, 15), heights stay.
                group.DragPoint = rock.State.Position;
                group.MoveTo(new Vector(15, 0, 20));
                // Disposing the group ends the selection without removing its objects, because the
                // rock is still found after loading.
                group.Dispose();
                // A new group holding only the tree, so only the tree is deleted.
                form.RemoveObjects(new SelectedObjectGroup(tree));
                Assert.True(form.HasChanges);
                form.SaveWorld(Path.Combine(Game.UserWorldsDir, "Designed.world"));
                Assert.False(form.HasChanges);

                using (GameSetupForm setupForm = new GameSetupForm())
                {
                    // The world is listed by its file name without the .world extension.
                    Assert.Contains("Designed", ((ComboBox)setupForm.Controls["comboBoxWorld"]).Items.Cast<string>());
                }
            }
            // Game.MainForm is static, so it is cleared once the forms are disposed.
            Game.MainForm = null;

            var objects = new GameSetup { WorldLayoutName = "Designed" }.WorldLayout.Objects;
            Assert.Equal(6, objects.Count);
            Assert.Equal(new Vector(15, 1, 20), Assert.Single(objects.OfType<Rock>()).State.Position);
            Assert.Empty(objects.OfType<TreeMedium>());
            Assert.Single(objects.OfType<Ground>());
        }
    }
}
