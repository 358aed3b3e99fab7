namespace SpeakWise
{
    /// <summary>
    /// 程序入口：App 没有 XAML，所以由这里创建并运行
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.Run();
        }
    }
}
