/*
 * Holds a fixed catalog of programming and markup languages with their file extensions, naming
 * convention, optional hotword file and a hint sentence for a language model, and looks entries up
 * by extension or by id. A case-insensitive extension index is built once from the catalog when
 * the class initializes, so extension lookups are dictionary hits while id lookups scan the list.
 * Both lookups return null when nothing matches. The Unknown entry sits outside both the catalog
 * and the index, so neither lookup ever returns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpeakWise.Models
{
    public static class ProgrammingLanguages
    {
        /// <summary>
        /// Catalog order is the scan order for GetById and the build order of the extension index.
        /// It is exposed as IReadOnlyList so callers cannot add or remove entries through this
        /// field.
        /// </summary>
        public static readonly IReadOnlyList<ProgrammingLanguage> All = new List<ProgrammingLanguage>
        {
            new ProgrammingLanguage
            {
                // Ids are compared case-insensitively by GetById and are distinct across all 16
                // entries. Only the first eight entries, Python through C++, name a HotwordsFile;
                // the rest leave it unset. Extensions are written without a leading dot, and each
                // one may appear in only one entry because the index below rejects duplicates.
                Id = "python",
                DisplayName = "Python",
                ShortName = "Py",
                Extensions = new[] { "py", "pyw", "pyx", "pyi" },
                NamingStyle = NamingConvention.SnakeCase,
                HotwordsFile = "python_hotwords.txt",
                LlmHint = "Current language: Python. Use snake_case for variables and functions. Use PascalCase for class names. Common patterns: def, self, __init__, async/await."
            },
            new ProgrammingLanguage
            {
                Id = "csharp",
                DisplayName = "C#",
                ShortName = "C#",
                Extensions = new[] { "cs", "csx" },
                NamingStyle = NamingConvention.PascalCase,
                HotwordsFile = "csharp_hotwords.txt",
                LlmHint = "Current language: C#. Use PascalCase for methods and properties. Use camelCase for local variables and parameters. Use _camelCase for private fields. Common: async/await, LINQ, var."
            },
            new ProgrammingLanguage
            {
                Id = "javascript",
                DisplayName = "JavaScript",
                ShortName = "JS",
                Extensions = new[] { "js", "mjs", "cjs" },
                NamingStyle = NamingConvention.CamelCase,
                HotwordsFile = "javascript_hotwords.txt",
                LlmHint = "Current language: JavaScript. Use camelCase for variables and functions. Use PascalCase for classes and React components. Arrow functions preferred: const fn = () => {}."
            },
            new ProgrammingLanguage
            {
                Id = "typescript",
                DisplayName = "TypeScript",
                ShortName = "TS",
                Extensions = new[] { "ts", "tsx", "mts", "cts" },
                NamingStyle = NamingConvention.CamelCase,
                HotwordsFile = "typescript_hotwords.txt",
                LlmHint = "Current language: TypeScript. Use camelCase for variables/functions. Use PascalCase for types, interfaces, and classes. Prefix interfaces with I is optional. Common: interface, type, generic<T>."
            },
            new ProgrammingLanguage
            {
                Id = "java",
                DisplayName = "Java",
                ShortName = "Java",
                Extensions = new[] { "java" },
                NamingStyle = NamingConvention.CamelCase,
                HotwordsFile = "java_hotwords.txt",
                LlmHint = "Current language: Java. Use camelCase for variables and methods. Use PascalCase for classes. Use UPPER_SNAKE_CASE for constants. Common: public, private, static, final."
            },
            new ProgrammingLanguage
            {
                Id = "go",
                DisplayName = "Go",
                ShortName = "Go",
                Extensions = new[] { "go" },
                NamingStyle = NamingConvention.CamelCase,
                HotwordsFile = "go_hotwords.txt",
                LlmHint = "Current language: Go. Use camelCase for private, PascalCase for exported. Short variable names preferred (i, v, ctx). Common: func, err, defer, go, chan."
            },
            new ProgrammingLanguage
            {
                Id = "rust",
                DisplayName = "Rust",
                ShortName = "Rs",
                Extensions = new[] { "rs" },
                NamingStyle = NamingConvention.SnakeCase,
                HotwordsFile = "rust_hotwords.txt",
                LlmHint = "Current language: Rust. Use snake_case for functions and variables. Use PascalCase for types and traits. Use SCREAMING_SNAKE_CASE for constants. Common: fn, let, mut, impl, trait."
            },
            new ProgrammingLanguage
            {
                Id = "cpp",
                DisplayName = "C++",
                ShortName = "C++",
                Extensions = new[] { "cpp", "cc", "cxx", "c++", "hpp", "hxx", "h" },
                NamingStyle = NamingConvention.CamelCase,
                HotwordsFile = "cpp_hotwords.txt",
                LlmHint = "Current language: C++. Naming varies by style guide. Common: class, struct, template, namespace, const, virtual, override."
            },
            new ProgrammingLanguage
            {
                Id = "html",
                DisplayName = "HTML",
                ShortName = "HTML",
                Extensions = new[] { "html", "htm", "xhtml" },
                NamingStyle = NamingConvention.KebabCase,
                LlmHint = "Current language: HTML. Use kebab-case for class names and IDs. Common tags: div, span, section, article, header, footer."
            },
            new ProgrammingLanguage
            {
                Id = "css",
                DisplayName = "CSS",
                ShortName = "CSS",
                Extensions = new[] { "css", "scss", "sass", "less" },
                NamingStyle = NamingConvention.KebabCase,
                LlmHint = "Current language: CSS. Use kebab-case for class names. BEM convention: block__element--modifier. Common: display, flex, grid, margin, padding."
            },
            new ProgrammingLanguage
            {
                Id = "sql",
                DisplayName = "SQL",
                ShortName = "SQL",
                Extensions = new[] { "sql" },
                NamingStyle = NamingConvention.SnakeCase,
                LlmHint = "Current language: SQL. Use UPPER_CASE for keywords (SELECT, FROM, WHERE). Use snake_case for table and column names."
            },
            new ProgrammingLanguage
            {
                Id = "shell",
                DisplayName = "Shell",
                ShortName = "Sh",
                Extensions = new[] { "sh", "bash", "zsh", "ps1", "psm1" },
                NamingStyle = NamingConvention.SnakeCase,
                LlmHint = "Current language: Shell script. Use UPPER_CASE for environment variables. Use snake_case for function names. Common: if, then, fi, for, do, done."
            },
            new ProgrammingLanguage
            {
                Id = "json",
                DisplayName = "JSON",
                ShortName = "JSON",
                Extensions = new[] { "json", "jsonc" },
                NamingStyle = NamingConvention.CamelCase,
                LlmHint = "Current language: JSON. Use camelCase for property names. Ensure valid JSON syntax with proper quotes and commas."
            },
            new ProgrammingLanguage
            {
                Id = "yaml",
                DisplayName = "YAML",
                ShortName = "YAML",
                Extensions = new[] { "yaml", "yml" },
                NamingStyle = NamingConvention.KebabCase,
                LlmHint = "Current language: YAML. Use kebab-case or snake_case for keys. Mind indentation (2 spaces). Common: lists with -, key: value pairs."
            },
            new ProgrammingLanguage
            {
                Id = "markdown",
                DisplayName = "Markdown",
                ShortName = "MD",
                Extensions = new[] { "md", "markdown" },
                NamingStyle = NamingConvention.KebabCase,
                LlmHint = "Current language: Markdown. Format as documentation. Use # for headings, - for lists, ``` for code blocks."
            },
            new ProgrammingLanguage
            {
                Id = "xml",
                DisplayName = "XML",
                ShortName = "XML",
                Extensions = new[] { "xml", "xaml", "xsd", "xslt", "svg" },
                NamingStyle = NamingConvention.PascalCase,
                LlmHint = "Current language: XML. Use PascalCase for element names. Ensure proper tag closure and attribute quoting."
            }
        };

        /// <summary>
        /// Flattens every (extension, language) pair into one dictionary with OrdinalIgnoreCase
        /// keys, so "PY" and "py" find the same entry. It must stay declared after All, because
        /// static field initializers run in textual order and All would still be null here
        /// otherwise. An extension listed in two entries, such as "h" added to a second entry while
        /// C++ keeps it, makes ToDictionary throw during type initialization, which leaves the
        /// whole class unusable.
        /// </summary>
        private static readonly Dictionary<string, ProgrammingLanguage> _extensionMap = All
            .SelectMany(lang => lang.Extensions.Select(ext => (ext, lang)))
            .ToDictionary(x => x.ext, x => x.lang, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A placeholder with no extensions, declared after the index, so it is never in All or the
        /// extension map. A caller that wants a non-null language must substitute it for a null
        /// lookup result.
        /// </summary>
        public static readonly ProgrammingLanguage Unknown = new ProgrammingLanguage
        {
            Id = "unknown",
            DisplayName = "Unknown",
            ShortName = "?",
            Extensions = Array.Empty<string>(),
            NamingStyle = NamingConvention.CamelCase,
            LlmHint = ""
        };

        /// <summary>
        /// Accepts the extension with or without a leading dot and in any case: ".CS" and "cs" both
        /// return the C# entry.
        /// </summary>
        public static ProgrammingLanguage? GetByExtension(string extension)
        {
            // Null and empty input return null before any trimming happens.
            if (string.IsNullOrEmpty(extension))
                return null;

            // TrimStart removes every leading dot, so "..py" becomes "py". A lone "." trims to an
            // empty key and finds nothing.
            var ext = extension.TrimStart('.');
            // Only whole extensions match. "tar.gz" is looked up as written and returns null, and
            // "c" is not in the catalog while "h" maps to C++.
            return _extensionMap.TryGetValue(ext, out var lang) ? lang : null;
        }

        /// <summary>
        /// Scans All in order and returns the first entry whose Id equals the input ignoring case,
        /// so "CSharp" gives the C# entry. Returns null when no entry matches.
        /// </summary>
        public static ProgrammingLanguage? GetById(string id)
        {
            // Null or empty input returns null at once, without scanning.
            if (string.IsNullOrEmpty(id))
                return null;

            return All.FirstOrDefault(l => l.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
