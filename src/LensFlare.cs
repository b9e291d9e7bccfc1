/*
 * Renders a 2D scene lit by a light that follows the mouse, with a lens flare and a check for
 * whether scenery hides the light. Update reads input, advances the pulse and sway timers, and
 * places every flare on the line from the screen center through the mouse. Draw builds a
 * quarter-size light map, draws the background and a swaying tree with depth, and runs an
 * occlusion query at the mouse. It then multiplies the light map over the scene and draws the
 * light and flares additively, faded by the query result. Draw saves the keyboard state last,
 * which Update's key-edge test needs.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace LensFlare
{
    /// <summary>
    /// One flare sprite: its area on the flare sheet, a center pivot, a multiplier along the
    /// center-to-mouse vector, and the position, rotation and color that Update rewrites every
    /// frame.
    /// </summary>
    class Flare
    {
        public Rectangle rect;
        public Vector2 origin;
        /// <summary>
        /// 1 puts the flare on the mouse, 0 at screen center, and negative values on the opposite
        /// side of the center.
        /// </summary>
        public float offset;
        public Vector2 pos;
        public float rot;
        public float scale;
        public Color color;

        public Flare(Rectangle sourceRect,float distance,float _scale,Color tint)
        {
            rect = sourceRect;
            // Integer division gives the middle of the source area, for example 127 for a width of
            // 254, so rotation and scaling turn about the sprite's center.
            origin = new Vector2(sourceRect.Width / 2, sourceRect.Height / 2);
            offset = distance;
            pos = Vector2.One;
            rot = 0;
            scale = _scale;
            color = tint;
        }
    }

    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Main : Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        KeyboardState kb, old_kb;
        MouseState mos, old_mos;

        //light stuff...
        bool ignore_escape = false;

        /// <summary>
        /// One sheet holds the background, the light, the additive glow and every flare area.
        /// </summary>
        Texture2D fxTexture;

        Rectangle background, backDest;
        Rectangle light, lightAdditive;
        Vector2 mosV;
        float light_scale = 1.0f;
        float light_scale2 = 0.4f;
        Vector2 light_origin, light_add_origin;
        /// <summary>
        /// 200x150 is a quarter of the screen on each axis, so positions drawn into it are divided
        /// by 4, and the result is stretched back over the screen.
        /// </summary>
        RenderTarget2D lightsTarget;
        BlendState blendState;
        Color lightColor = Color.White;
        float pulse_timer = 0.0f;
        float slow_pulse = 0.0f;

        /// <summary>
        /// Capacity is 30, and num_flares counts the filled slots. The do-while loops in Update and
        /// Draw touch index 0 before testing the count, so at least one flare must be added.
        /// </summary>
        Flare[] flares;

        Vector2 screen_center;
        
        //ouclusion solver
        Texture2D tileSheet;
        Rectangle treeRect;
        bool lightVisible;
        OcclusionQuery occlusionTest;
        /// <summary>
        /// Stays false until the first query is issued, and occlusionAlpha stays at its default 0
        /// until one completes, so no light or flare draws at first.
        /// </summary>
        bool occlusionTestActive;
        float occlusionAlpha;
        AlphaTestEffect alpha_test;
        /// <summary>
        /// testArea has to stay equal to testSize squared, because it is the pixel count of a fully
        /// visible test quad.
        /// </summary>
        const float testSize = 80;
        const float testArea = 6400;
        int num_flares = 0;
        const bool FULLSCREEN = false;
        const int SCREENWIDTH = 800;
        const int SCREENHEIGHT = 600;
        float tree_wave = 0.0f;
        float tree_timer = 0.0f;
        




        public Main()
        {
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = SCREENWIDTH;
            graphics.PreferredBackBufferHeight = SCREENHEIGHT;
            graphics.IsFullScreen = FULLSCREEN;
            // A depth buffer is needed for the depth test that the occlusion query counts against.
            graphics.PreferredDepthStencilFormat = DepthFormat.Depth16;
            // XNA requires the HiDef profile for OcclusionQuery.
            graphics.GraphicsProfile = GraphicsProfile.HiDef;

            Content.RootDirectory = "Content";
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {

            spriteBatch = new SpriteBatch(GraphicsDevice);

            background = new Rectangle(0, 512, 400, 300);
            backDest = new Rectangle(0, 0, SCREENWIDTH, SCREENHEIGHT);
            light = new Rectangle(0, 896, 128, 128);
            light_origin = new Vector2(64, 64);

            lightsTarget = new RenderTarget2D(GraphicsDevice, 200, 150);
            // With a zero source factor and source color as the destination factor, each result is
            // destination times source, so the light map tints and darkens the scene below it.
            blendState = new BlendState();
            blendState.AlphaDestinationBlend = Blend.SourceColor;
            blendState.ColorDestinationBlend = Blend.SourceColor;
            blendState.AlphaSourceBlend = Blend.Zero;
            blendState.ColorSourceBlend = Blend.Zero;

            lightAdditive = new Rectangle(511, 255, 255, 255);
            light_add_origin = new Vector2(128, 128);

            screen_center = new Vector2(SCREENWIDTH / 2, SCREENHEIGHT / 2);

            // AddFlare takes the x, y, width and height of a sheet area, then a distance and a
            // scale.
            flares = new Flare[30];
            AddFlare(1, 1, 254, 254, 1.2f, 2.1f);
            AddFlare(258, 1, 254, 254, 1.1f, 0.9f);
            AddFlare(513, 1, 254, 254, 1.0f, 1.1f);
            AddFlare(0, 256, 126, 126, 0.8f, 1.1f);
            AddFlare(0, 256, 126, 126, 0.7f, 1.0f);
            AddFlare(4, 388, 122, 122, 0.6f, 0.4f);
            AddFlare(4, 388, 122, 122, 0.4f, 0.44f);
            AddFlare(4, 388, 122, 122, 0.3f, 0.36f);
            AddFlare(770, 1, 254, 254, 0.37f, 1.0f);
            AddFlare(770, 1, 254, 254, 0.18f, 1.6f);
            AddFlare(129, 257, 122, 122, 0.13f, 1.4f);
            AddFlare(129, 385, 122, 122, 0.16f, 1.0f);
            AddFlare(129, 385, 122, 122, 0.9f, 1.1f);
            AddFlare(129, 385, 122, 122, 1.14f, 1.1f);
            AddFlare(257, 257, 254, 254, 0.07f, 1.1f);

            //occlusion solver
            occlusionTest = new OcclusionQuery(GraphicsDevice);
            alpha_test = new AlphaTestEffect(GraphicsDevice);
            // Maps pixel coordinates to clip space with the origin at top left, as SpriteBatch
            // does, so this effect can stand in for the default sprite shader. With its default
            // settings it discards fully transparent texels, so they write no depth.
            alpha_test.Projection = Matrix.CreateTranslation(-0.5f, -0.5f, 0)
		                * Matrix.CreateOrthographicOffCenter(0, SCREENWIDTH, SCREENHEIGHT, 0, 0, 1);
            base.Initialize();
        }

        void AddFlare(int x,int y,int w,int h,float distance,float scale)
        {
            // (distance - 0.5) * 2 turns 1.0 into 1.0 (at the mouse), 0.5 into 0 (at center) and
            // 0.07 into -0.86 (past the center). The white tint is replaced in Update.
            flares[num_flares] = new Flare(new Rectangle(x, y, w, h), (distance - 0.5f) * 2, scale, Color.White);
            num_flares++;
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            fxTexture = Content.Load<Texture2D>("Flares");
            tileSheet = Content.Load<Texture2D>("TileSheet1");
            treeRect = new Rectangle(2, 578, 251, 318);
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            kb = Keyboard.GetState();
            mos = Mouse.GetState();
            mosV = new Vector2(mos.X, mos.Y);

            // Exit needs a fresh press, so holding Escape from an earlier frame does nothing.
            if (!ignore_escape && KeyPressed(Keys.Escape))
                Exit();

            if (kb.IsKeyUp(Keys.Escape))
                ignore_escape = false;
           
            if (KeyDown(Keys.D1))
                lightColor = Color.Red;
            if (KeyDown(Keys.D2))
                lightColor = Color.YellowGreen;
            if (KeyDown(Keys.D3))
                lightColor = Color.Blue;
            if (KeyDown(Keys.D4))
                lightColor = Color.White;

            // Timers step once per Update, not by elapsed time, and wrap just short of 2π.
            pulse_timer += 0.14f;
            if (pulse_timer > 6.27f)
                pulse_timer = 0.0f;

            slow_pulse += 0.08f;
            if (slow_pulse > 6.27f)
                slow_pulse = 0.0f;

            // light_scale ranges from 6/9 ≈ 0.67 to 8/9 ≈ 0.89, and light_scale2 ranges from 0.6
            // to 0.8.
            light_scale = (7 + (float)Math.Sin(pulse_timer)) / 9.0f;
            light_scale2 = (7 + (float)Math.Sin(slow_pulse)) / 10.0f;

            Vector2 vector_to_mouse = mosV - screen_center;
            int i = 0;
            do
            {
                // Example: mouse (600,300), center (400,300), offset -0.86 gives (228,300).
                flares[i].pos = flares[i].offset * vector_to_mouse + screen_center;
                // Flare 2 is never rotated. The others face along the center-to-mouse vector, and
                // because rot is reassigned every frame the quarter turn added to the last flare
                // does not build up.
                if (i != 2)
                    flares[i].rot = (float)Math.Atan2(vector_to_mouse.Y, vector_to_mouse.X);
                if (i + 1 == num_flares)
                    flares[i].rot += MathHelper.PiOver2;
                flares[i].color = lightColor;
                // Alpha falls with squared distance from the center: 150 px gives 255 - 255*0.25 ≈
                // 191, and 300 px or more gives 0. Flare 2 uses 450, so it fades out farther away.
                if (i != 2)
                    flares[i].color.A = (byte)MathHelper.Clamp(255 - 255 * (vector_to_mouse / 300).LengthSquared(), 0, 255);
                else
                    flares[i].color.A = (byte)MathHelper.Clamp(255 - 255 * (vector_to_mouse / 450).LengthSquared(), 0, 255);
                i++;
            }
            while (i < num_flares);

            tree_timer += 0.014f;
            // tree_wave stays within ±0.05, and Draw uses its sine as the tree's rotation in
            // radians.
            tree_wave = (float)Math.Sin(tree_timer) / 20.0f;

            base.Update(gameTime);
        }

        /// <summary>
        /// Detect if KEY has just been pressed
        /// </summary>
        /// <param name="key">Which key to look for</param>
        bool KeyPressed(Keys key)
        {
            // old_kb is saved at the end of Draw, so this compares with the previous frame.
            if (kb.IsKeyDown(key) && old_kb.IsKeyUp(key))
                return true;
            else
                return false;
        }

        bool KeyDown(Keys key)
        {
            if (kb.IsKeyDown(key))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Needs the scene's depth already in the depth buffer, so it runs after the scene pass. A
        /// new query starts only once the last one has finished; until then occlusionAlpha keeps
        /// its previous value, so the result trails by a frame or more. The light counts as hidden
        /// once the mouse is more than testSize outside the screen.
        /// </summary>
        void OcclusionSolver()
        {
            if (mosV.X < 0 - testSize || mosV.X > SCREENWIDTH + testSize ||
                mosV.Y < 0 - testSize || mosV.Y > SCREENHEIGHT + testSize)
            {
                lightVisible = false;
                return;
            }
            lightVisible = true;
            if (occlusionTestActive)
            {
                if(!occlusionTest.IsComplete)
                    return;

                // PixelCount over testArea (80*80 = 6400, the full test quad) gives the visible
                // fraction; doubling it, capped at 1, means the light reaches full strength once half
                // the quad passes the depth test. Example: 3200 pixels gives 0.5 * 2 = 1.0.
                occlusionAlpha = Math.Min(occlusionTest.PixelCount/testArea * 2.0f,1.0f);
            }

            occlusionTest.Begin();
            spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied, 
                SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone,null);
            // The sprite is scaled into an 80x80 square centered on the mouse (light_origin), at
            // layer 0.5, so the pixels that pass the depth test measure how much of the light is
            // visible.
            spriteBatch.Draw(fxTexture, 
                            new Rectangle((int)mosV.X, (int)mosV.Y, (int)testSize, (int)testSize), 
                            light, 
                            new Color(255, 255, 255, 1), 0, light_origin, 
                            SpriteEffects.None, 0.5f);
            spriteBatch.End();
            occlusionTest.End();
            occlusionTestActive = true;
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            //the lights
            GraphicsDevice.SetRenderTarget(lightsTarget);
            // Unlit areas of the map are this dim blue-grey, which darkens the scene once it is
            // multiplied over it.
            GraphicsDevice.Clear(new Color(40, 50, 60));
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
            // Divided by 4 to match the quarter-size target.
            spriteBatch.Draw(fxTexture,
                            mosV / 4,
                            lightAdditive,
                            lightColor,
                            0, light_add_origin,
             light_scale, SpriteEffects.None, 0);
            // A fixed blue glow; (168,73) in the target is (672,292) on screen.
            spriteBatch.Draw(fxTexture,
                            new Vector2(168, 73),
                            lightAdditive,
                            new Color(30, 60, 255),
                            0, light_add_origin,
                            light_scale2, SpriteEffects.None, 0);
            spriteBatch.End();
            GraphicsDevice.SetRenderTarget(null);

            // Depth is reset to 1.0 so that each frame's depth test and query start fresh.
            GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied,
                SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone,
                alpha_test);
            spriteBatch.Draw(fxTexture, backDest, background, Color.White, 0.0f, Vector2.Zero,
                             SpriteEffects.None, -0.9f);
            // The pivot (128,304) sits near the base of the trunk, so rotation sways the crown,
            // and y 610 puts that pivot just below the screen.
            spriteBatch.Draw(tileSheet, new Vector2(150, 610), treeRect, Color.White,
                             (float)Math.Sin(tree_wave), new Vector2(128, 304), 1.8f,
                             SpriteEffects.None, -0.1f);
            spriteBatch.End();

            //where the magic happens
            OcclusionSolver();

            //blend our light maps...
            spriteBatch.Begin(SpriteSortMode.BackToFront, blendState, null, null, null);
            // The stretched map is multiplied over the scene through blendState.
            spriteBatch.Draw(lightsTarget, new Rectangle(0, 0, SCREENWIDTH, SCREENHEIGHT),
                Color.White);
            spriteBatch.End();

            spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.Additive);

            //if the light source was occluded alpha value will be 0
            if (occlusionAlpha > 0 && lightVisible)
            {
                //light source
                spriteBatch.Draw(fxTexture,
                                mosV,
                                light,
                                lightColor * occlusionAlpha,
                                0, light_origin,
                                2.0f, SpriteEffects.None, 0);

                //lens flares
                int i = 0;
                do
                {
                    spriteBatch.Draw(fxTexture,
                                    flares[i].pos,
                                    flares[i].rect,
                                    flares[i].color * occlusionAlpha,
                                    flares[i].rot, 
                                    flares[i].origin, 
                                    flares[i].scale+(light_scale/10),
                                    SpriteEffects.None, 0);
                    i++;
                } while (i < num_flares);
            }

            //End
            spriteBatch.End();
            // Saved after drawing, so the next Update's KeyPressed sees this frame as the previous
            // one.
            old_kb = kb;
            old_mos = mos;
            base.Draw(gameTime);
        }
    }
}
