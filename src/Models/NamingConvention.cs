namespace SpeakWise.Models
{
    /// <summary>
    /// 命名规范枚举
    /// </summary>
    public enum NamingConvention
    {
        /// <summary>
        /// camelCase命名规范
        /// </summary>
        CamelCase = 0,
        
        /// <summary>
        /// snake_case命名规范
        /// </summary>
        SnakeCase = 1,
        
        /// <summary>
        /// PascalCase命名规范
        /// </summary>
        PascalCase = 2,
        
        /// <summary>
        /// kebab-case命名规范
        /// </summary>
        KebabCase = 3
    }

}
