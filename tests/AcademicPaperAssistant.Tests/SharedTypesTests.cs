/*
 * Pins down the two path guards in PathSecurity: HasTraversal for relative paths and
 * IsSystemProtected for delete targets.
 */
using AcademicPaperAssistant.Services.Infrastructure;
using Xunit;

namespace AcademicPaperAssistant.Tests;

public class SharedTypesTests
{
    /// <summary>
    /// Only a whole ".." segment counts, with either slash as separator. ".." inside a name or as a
    /// name prefix does not count, and an empty path is not traversal.
    /// </summary>
    [Theory]
    [InlineData("../secret.txt", true)]
    [InlineData("docs/../../outside.md", true)]
    [InlineData(@"docs\..\..\outside.md", true)]
    [InlineData("..", true)]
    [InlineData("docs/report..final.md", false)]
    [InlineData("..hidden/a.txt", false)]
    [InlineData("docs/a.txt", false)]
    [InlineData("", false)]
    public void PathSecurity_HasTraversal_FlagsOnlyParentSegments(string path, bool expected)
    {
        // FileSystemReadTools.ResolvePath refuses a relative path with traversal before joining it.
        Assert.Equal(expected, PathSecurity.HasTraversal(path));
    }

    [Fact]
    public void PathSecurity_IsSystemProtected_RefusesRootsAndAppDirOnly()
    {
        // fs_delete refuses these before asking the user anything.
        var temp = Path.Combine(Path.GetTempPath(), "ap-ps-" + Guid.NewGuid().ToString("N"), "draft.docx");
        // A filesystem root is protected, and so are the application directory and files inside
        // it.
        Assert.True(PathSecurity.IsSystemProtected(Path.GetPathRoot(temp)!));
        Assert.True(PathSecurity.IsSystemProtected(AppContext.BaseDirectory));
        Assert.True(PathSecurity.IsSystemProtected(Path.Combine(AppContext.BaseDirectory, "AcademicPaperAssistant.dll")));
        // An ordinary file under the temp directory is not protected.
        Assert.False(PathSecurity.IsSystemProtected(temp));
        // A sibling whose path merely starts with the application directory's path is not
        // protected, so the check compares whole directories rather than string prefixes.
        Assert.False(PathSecurity.IsSystemProtected(AppContext.BaseDirectory.TrimEnd('/', '\\') + "_backup"));
    }
}
