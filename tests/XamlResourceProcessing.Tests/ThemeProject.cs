/*
 * Supplies the fixture theme projects: a WPF csproj for the Sky theme with pages, code, content
 * and an image, an SL csproj, and a XAML template whose brush key, colour and comment vary per
 * file. Write and WriteSL store these in a TempProject using backslash paths, which TempProject
 * converts to forward slashes. The fixed GUIDs, the strong key path, SccProjectName, the pre-build
 * event and the Debug OutputPath give the cloner tests values to check for being kept or removed.
 */
namespace XamlResourceProcessing.Tests {
    /// <summary>
    /// Writes a small theme project named Sky, with a Blue colour scheme's templates folder.
    /// </summary>
    public static class ThemeProject {
        public const string CsProj = "DevExpress.Xpf.Themes.Sky.csproj";
        /// <summary>
        /// Written into AssemblyInfo.cs so tests can tell a kept GUID from a replaced one.
        /// </summary>
        public const string AssemblyGuid = "AAAAAAAA-0000-0000-0000-000000000000";

        /// <summary>
        /// The empty Custom property group is where a clone made with a colour scheme records the
        /// scheme file name. The BlueColorScheme page is listed among the Pages like any other.
        /// </summary>
        const string Project =
@"<Project ToolsVersion=""15.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup>
    <ProjectGuid>{11111111-1111-1111-1111-111111111111}</ProjectGuid>
    <RootNamespace>DevExpress.Xpf.Themes.Sky</RootNamespace>
    <AssemblyName>DevExpress.Xpf.Themes.Sky.v19.1</AssemblyName>
    <AssemblyOriginatorKeyFile>..\DevExpress.Key\StrongKey.snk</AssemblyOriginatorKeyFile>
    <SccProjectName>SAK</SccProjectName>
    <PreBuildEvent>echo Sky</PreBuildEvent>
  </PropertyGroup>
  <PropertyGroup Condition=""'$(Configuration)' == 'Debug'"">
    <OutputPath>..\Bin\</OutputPath>
  </PropertyGroup>
  <PropertyGroup Label=""Custom"" />
  <ItemGroup>
    <Page Include=""Themes\Sky\Button.xaml"" />
    <Page Include=""Themes\Sky\Page.xaml"" />
    <Page Include=""Themes\BlueColorScheme\Button.xaml"" />
    <Page Include=""Themes\Generic.xaml"" />
    <Compile Include=""Properties\AssemblyInfo.cs"" />
    <Content Include=""Readme.Sky.txt"" />
    <Resource Include=""Images\Sky.png"" />
  </ItemGroup>
  <Import Project=""$(MSBuildToolsPath)\Microsoft.CSharp.targets"" />
</Project>";

        public const string SLCsProj = "DevExpress.Xpf.Themes.Sky.SL.csproj";

        /// <summary>
        /// Uses Resource items instead of Pages and defines both pre- and post-build events. The SL
        /// clone test expects the first renamed and the second kept.
        /// </summary>
        const string SLProject =
@"<Project ToolsVersion=""15.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup>
    <ProjectGuid>{22222222-2222-2222-2222-222222222222}</ProjectGuid>
    <RootNamespace>DevExpress.Xpf.Themes.Sky</RootNamespace>
    <AssemblyName>DevExpress.Xpf.Themes.Sky.SL</AssemblyName>
    <OutputPath>Bin\</OutputPath>
    <PreBuildEvent>copy Sky</PreBuildEvent>
    <PostBuildEvent>echo Sky</PostBuildEvent>
  </PropertyGroup>
  <ItemGroup>
    <Resource Include=""Themes\Sky\Page.xaml"" />
    <Resource Include=""Themes\Sky\Extra.SL.xaml"" />
    <None Include=""Sky.SL.txt"" />
  </ItemGroup>
</Project>";

        /// <summary>
        /// The key becomes the brush's x:Key, the colour is used on both the brush and the gradient
        /// stop, and the comment fills the leading XML comment. Doubled braces are string.Format
        /// escapes, so the k:ButtonKey markup extension keeps its braces. The cs:id values carry
        /// the suffix that removeCsIdGuid trims.
        /// </summary>
        public static string Xaml(string key, string color, string comment) {
            return string.Format(
@"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" xmlns:k=""urn:keys"" xmlns:cs=""colorscheme_ignorable_uri"">
    <!-- {2} -->
    <ResourceDictionary.MergedDictionaries>
        <ResourceDictionary Source=""/DevExpress.Xpf.Themes.Sky.v19.1;component/Themes/Sky/Page.xaml""/>
    </ResourceDictionary.MergedDictionaries>
    <SolidColorBrush x:Key=""{0}"" Color=""{1}""/>
    <Style x:Key=""{{k:ButtonKey ResourceKey=Style, ThemeName=Sky}}"" TargetType=""Button"">
        <Setter Property=""Background"">
            <Setter.Value>
                <LinearGradientBrush cs:id=""LinearGradientBrush_0000_1a2b""><GradientStop cs:id=""GradientStop_0001_3c4d"" Color=""{1}""/></LinearGradientBrush>
            </Setter.Value>
        </Setter>
    </Style>
</ResourceDictionary>", key, color, comment);
        }

        /// <summary>
        /// dir is prefixed to every path as is, so a non-empty value needs its own trailing
        /// separator.
        /// </summary>
        public static void Write(TempProject project, string dir = "") {
            project.Write(dir + CsProj, Project);
            project.Write(dir + @"Themes\Sky\Button.xaml", Xaml("ButtonBrush", "#FF0000FF", "Sky button"));
            project.Write(dir + @"Themes\Sky\Page.xaml", Xaml("PageBrush", "#FF0000FF", "Sky page"));
            project.Write(dir + @"Themes\BlueColorScheme\Button.xaml", Xaml("ButtonBrush", "#FF0000FF", "Blue button template"));
            project.Write(dir + @"Themes\Generic.xaml", Xaml("GenericBrush", "#FF0000FF", "Sky generic"));
            project.Write(dir + @"Properties\AssemblyInfo.cs",
"[assembly: AssemblyTitle(\"DevExpress.Xpf.Themes.Sky\")]\n[assembly: Guid(\"" + AssemblyGuid + "\")]\n[assembly: AssemblyKeyFile(@\"..\\DevExpress.Key\\StrongKey.snk\")]\n");
            project.Write(dir + "Readme.Sky.txt", "The Sky theme.");
            project.Write(dir + @"Images\Sky.png", "png");
        }

        /// <summary>
        /// Expects Write to have run first: the SL project lists Themes\Sky\Page.xaml, but this
        /// method adds only Extra.SL.xaml and the text file.
        /// </summary>
        public static void WriteSL(TempProject project) {
            project.Write(SLCsProj, SLProject);
            project.Write(@"Themes\Sky\Extra.SL.xaml", Xaml("ExtraBrush", "#FF0000FF", "Sky extra"));
            project.Write("Sky.SL.txt", "Sky for SL.");
        }
    }
}
