using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace LensFlare.Tests
{
    /// <summary>
    /// The real game, created as Program creates it; it counts the frames drawn and keeps the last one.
    /// </summary>
    class TestGame : Main
    {
        public int draws;
        Color[] frame = new Color[800 * 600];

        /// <summary>
        /// One update a frame, as on a machine that keeps up; the first frame initialises the game and
        /// places its window, so that the pointer set afterwards lands where the test puts it.
        /// </summary>
        public TestGame()
        {
            IsFixedTimeStep = false;
            RunOneFrame();
        }

        protected override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            draws++;
            GraphicsDevice.GetBackBufferData(frame);
        }

        /// <summary>
        /// Puts the pointer at x,y, holds the keys and runs that many frames.
        /// </summary>
        public void Frames(int count, int x, int y, params Keys[] keys)
        {
            // DesktopGL's Keyboard.GetState reads this game's list of held keys, which SDL events fill.
            List<Keys> heldKeys = (List<Keys>)typeof(Keyboard)
                .GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Mouse.SetPosition(x, y);
            heldKeys.AddRange(keys);
            for (int i = 0; i < count; i++)
                RunOneFrame();
            heldKeys.Clear();
        }

        public Color Pixel(int x, int y)
        {
            return frame[y * 800 + x];
        }

        public T Field<T>(string name)
        {
            return (T)typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }
    }

    public class GameTests
    {
        [Fact]
        public void StartsAnUnframedWindowWithTheLitBackgroundAndASwayingTree()
        {
            using (TestGame game = new TestGame())
            {
                // Behind the tree the light and flares are hidden, leaving background, tree and light map.
                game.Frames(1, 150, 400);
                Assert.Equal(800, game.Window.ClientBounds.Width);
                Assert.Equal(600, game.Window.ClientBounds.Height);
                Assert.False(game.GraphicsDevice.PresentationParameters.IsFullScreen);
                Color open = game.Pixel(385, 100);
                game.Frames(110, 150, 400);
                Assert.Equal(112, game.draws);

                // The player's light leaves the background as it is; the fixed blue light tints it.
                Color lit = game.Pixel(450, 300), blue = game.Pixel(700, 300);
                Assert.True(lit.R > 150 && Math.Abs(lit.R - lit.B) < 20, lit.ToString());
                Assert.True(blue.B - blue.R > 100, blue.ToString());

                // The tree's crown sways right, over a spot that showed the background.
                Color swayed = game.Pixel(385, 100);
                Assert.True(open.R > 150 && swayed.G - swayed.R > 50, open + " " + swayed);
            }
        }

        [Fact]
        public void FlaresLieOnTheLineThroughTheCentreFaceAlongItFadeAndPulse()
        {
            using (TestGame game = new TestGame())
            {
                game.Frames(3, 600, 150);
                Flare[] flares = game.Field<Flare[]>("flares");
                float angle = (float)Math.Atan2(-150, 200);
                // AddFlare(.., 1.2f, ..) lands 0.4 past the pointer; 0.07 mirrored 0.86 behind the centre.
                Assert.True(Vector2.Distance(new Vector2(680, 90), flares[0].pos) < 0.01f);
                Assert.True(Vector2.Distance(new Vector2(228, 429), flares[14].pos) < 0.01f);
                Assert.True(Vector2.Distance(new Vector2(600, 150), flares[2].pos) < 0.01f);
                Assert.Equal(angle, flares[0].rot);
                Assert.Equal(0, flares[2].rot);
                Assert.Equal(angle + MathHelper.PiOver2, flares[14].rot);
                // 250 px from the centre: 255 - 255 * (250/300)^2 and 255 - 255 * (250/450)^2.
                Assert.Equal(77, flares[0].color.A);
                Assert.Equal(176, flares[2].color.A);

                float scale = game.Field<float>("light_scale");
                game.Frames(1, 700, 300);
                Assert.NotEqual(scale, game.Field<float>("light_scale"));
                Assert.Equal(0, flares[0].color.A);
                Assert.Equal(141, flares[2].color.A);
            }
        }

        [Fact]
        public void KeysOneToFourColourTheLightAndOtherKeysDoNot()
        {
            using (TestGame game = new TestGame())
            {
                // Top left, away from the fixed blue light, with the tree hiding part of the test quad.
                Keys[] keys = { Keys.D1, Keys.D2, Keys.D3, Keys.D4 };
                Color[] colours = { Color.Red, Color.YellowGreen, Color.Blue, Color.White };
                for (int i = 0; i < 4; i++)
                {
                    game.Frames(3, 100, 30, keys[i]);
                    AssertTinted(colours[i], game.Pixel(100, 30));
                    game.Frames(2, 100, 30, Keys.A, Keys.D5);
                    AssertTinted(colours[i], game.Pixel(100, 30));
                }
            }
        }

        static void AssertTinted(Color expected, Color seen)
        {
            byte[] want = { expected.R, expected.G, expected.B }, got = { seen.R, seen.G, seen.B };
            for (int c = 0; c < 3; c++)
                Assert.True(want[c] == 0 ? got[c] < 100 : want[c] < 150 || got[c] > 200, expected + " " + seen);
        }

        [Fact]
        public void TheTreeHidesTheLightAndFarOffScreenItIsGoneAtOnce()
        {
            using (TestGame game = new TestGame())
            {
                game.Frames(4, 600, 150);
                Assert.Equal(new Color(255, 255, 255), game.Pixel(600, 150));
                Assert.Equal(1.0f, game.Field<float>("occlusionAlpha"));

                game.Frames(4, 150, 400);
                Assert.True(game.Pixel(150, 400).R < 100, game.Pixel(150, 400).ToString());

                // Half the test quad above the screen's top edge still gives full strength.
                game.Frames(4, 600, 0);
                Assert.InRange(game.Field<float>("occlusionAlpha"), 0.95f, 1.05f);

                game.Frames(4, 600, 150);
                game.Frames(1, -100, 30);
                Assert.True(game.Pixel(10, 30).R < 230, game.Pixel(10, 30).ToString());
            }
        }

        [Fact]
        public void AFreshEscapeEndsTheGameAndOtherKeysDoNot()
        {
            using (TestGame game = new TestGame())
            {
                game.Frames(2, 400, 300, Keys.A);
                Assert.Equal(3, game.draws);
                game.Frames(1, 400, 300, Keys.Escape);
                Assert.Equal(3, game.draws);
            }
        }
    }
}
