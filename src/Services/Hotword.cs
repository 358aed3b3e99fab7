namespace SpeakWise.Services
{
    /// <summary>
    /// 热词
    /// </summary>
    public class Hotword
    {
        public string Word { get; set; }

        public float Boost { get; set; }

        public string Category { get; set; }

        public Hotword(string word, float boost = 5.0f, string category = "默认")
        {
            Word = word;
            Boost = boost;
            Category = category;
        }
    }
}
