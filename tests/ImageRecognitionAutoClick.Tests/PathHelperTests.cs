using System.IO;
using Xunit;

namespace 图灵点击器.Tests
{
    public class PathHelperTests
    {
        [Fact]
        public void FileUnderProgramFolderGoesToRelativePathAndBack()
        {
            string file = Path.Combine(PathHelper.GetListsDirectory(), "路径测试.imglist");
            File.WriteAllText(file, "{}");

            string relative = PathHelper.ToRelativePath(file);

            Assert.Equal(Path.Combine("Lists", "路径测试.imglist"), relative);
            Assert.Equal(file, PathHelper.ToAbsolutePath(relative));
            Assert.Equal("", PathHelper.ToAbsolutePath(Path.Combine("Lists", "不存在.imglist")));
            Assert.Equal(PathHelper.GetListsDirectory(), PathHelper.ToAbsolutePath("Lists")); // 执行文件的工作目录
        }
    }
}
