/*
 * Measures rendering throughput: it loads one bundled model, creates 100 instances of it, sets up
 * an orthographic camera, does one warm-up draw and then counts how many more draws finish within
 * five seconds. The count is left in result, which stays -1 when the model file is missing.
 * Teardown disposes the instances, the model and the camera, then removes the context for the
 * hidden form's handle.
 */
using Mellero.Common.Resource;

namespace Mellero.Tool {
    public class Benchmark {
        /// <summary>
        /// Count of draws in the timed loop. StartBenchmark resets it to -1 first, so -1 means the
        /// run stopped at the file check.
        /// </summary>
        public int result = 0;
        public void StartBenchmark() {
            result = -1;
            var path = System.Windows.Forms.Application.StartupPath;
            // The contents folder is the parent of the startup directory. The target path below
            // starts with a backslash, so plain concatenation gives a full path.
            var contentsPath = path + System.IO.Path.DirectorySeparatorChar + "..";
            var targetPath = "\\contents\\templates\\3DAssetTutorial\\res\\model\\standard_A\\standard_A.fbx";
            if (!System.IO.File.Exists(contentsPath + targetPath)) {
                return;
            }
            using (var form = new System.Windows.Forms.Form()) {
                SharpKmy.Entry.enableVSync(false);
                SharpKmy.Entry.platformInitialize();
                SharpKmy.Entry.initialize("",null);
                Shader.addSystemShaders(contentsPath);
                Shader.addBuiltinShaders(contentsPath);

                var model = new SharpKmyGfx.ModelData(contentsPath + targetPath);
                model.load();

                // The capacity of 100 sets the loop bound, so exactly 100 instances share the one
                // model on display 0, which is also the camera's display.
                var insts = new System.Collections.Generic.List<SharpKmyGfx.ModelInstance>(100);
                for (var i=0; i<insts.Capacity;++i) {
                    var modelInst = new SharpKmyGfx.ModelInstance(model, null, System.Guid.Empty);
                    modelInst.setDisplayID(0);
                    insts.Add(modelInst);
                }

                //カメラ正面からみて2m四方
                var w = 2;
                var h = 2;
                var cam = SharpKmyMath.Matrix4.translate(0, 0, 50) * SharpKmyMath.Matrix4.rotateX(1.5707964f /*Rectangleを立たせる*/);
                var camera = new SharpKmyGfx.GameView();
                camera.setCamera(SharpKmyMath.Matrix4.ortho(-0.5f * w, 0.5f * w, 0.5f * h, -0.5f * h, -100, 100), SharpKmyMath.Matrix4.inverse(cam));
                camera.setViewportSize(960, 540);
                camera.setDisplayID(0);
                camera.clearSettings();

                //初回は重いので回さない
                camera.draw(false, 1.0f);

                long current = System.DateTime.Now.Ticks;
                // 5000 ms times 10,000 ticks per millisecond is 50,000,000 ticks, and each pass is
                // one full draw, so result is the number of draws in five seconds.
                while (System.DateTime.Now.Ticks - current < (5000 * System.TimeSpan.TicksPerMillisecond)) {
                    camera.draw(false, 1.0f);
                    result++;
                }

                foreach(var v in insts) {
                    v.Dispose();
                }
                insts.Clear();
                model.Dispose();
                camera.Dispose();
                SharpKmy.Entry.removeSubWindowContext(form.Handle);
            }
        }
    }
}
