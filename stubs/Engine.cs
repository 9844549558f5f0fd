// A plain stand-in for the engine (SharpKmy, SharpKmyGfx, SharpKmyMath and the shader
// registration): it draws nothing. ModelData.load reads its file, so a missing model fails.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SharpKmy {
    public static class Entry {
        static readonly IntPtr gpuName = Marshal.StringToHGlobalUni("Engine stand-in (draws nothing)");
        static readonly IntPtr openGLVersion = Marshal.StringToHGlobalUni("none (engine stand-in)");

        public static void platformInitialize() { }
        public static void enableVSync(bool enable) { }
        public static void initialize(string path, object window) { }
        public static void removeSubWindowContext(IntPtr handle) { }
        public static unsafe char* getGpuName() { return (char*)gpuName; }
        public static unsafe char* getOpenGLVersion() { return (char*)openGLVersion; }
    }
}

namespace SharpKmyGfx {
    public class ModelData : IDisposable {
        private readonly string path;
        public ModelData(string path) { this.path = path; }
        public void load() { File.ReadAllBytes(path); }
        public void Dispose() { }
    }

    public class ModelInstance : IDisposable {
        public ModelInstance(ModelData model, object parent, Guid guid) { }
        public void setDisplayID(int id) { }
        public void Dispose() { }
    }

    public class GameView : IDisposable {
        public void setCamera(SharpKmyMath.Matrix4 projection, SharpKmyMath.Matrix4 view) { }
        public void setViewportSize(int width, int height) { }
        public void setDisplayID(int id) { }
        public void clearSettings() { }
        public void draw(bool toTexture, float alpha) { }
        public void Dispose() { }
    }
}

namespace SharpKmyMath {
    public struct Matrix4 {
        public static Matrix4 translate(float x, float y, float z) { return new Matrix4(); }
        public static Matrix4 rotateX(float angle) { return new Matrix4(); }
        public static Matrix4 ortho(float left, float right, float top, float bottom, float near, float far) { return new Matrix4(); }
        public static Matrix4 inverse(Matrix4 m) { return m; }
        public static Matrix4 operator *(Matrix4 a, Matrix4 b) { return a; }
    }
}

namespace Mellero.Common.Resource {
    public static class Shader {
        public static void addSystemShaders(string contentsPath) { }
        public static void addBuiltinShaders(string contentsPath) { }
    }
}
