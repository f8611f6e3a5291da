/*
 * Tracks the done parts of a three-part upload. Parts 0 and 2 give the preview +-+. Indexes 3 and
 * -1 change neither IsFullDone nor LastPart, which stays 2. Growing to four parts keeps earlier
 * progress, so finishing 1 and 3 completes it.
 */
using UpdaterCore;

namespace UpdaterCore.Tests
{
    public class FileUploadInfoTests
    {
        [Fact]
        public void IsFullDone_OnlyWhenEveryPartIsDone()
        {
            var upload = new FileUploadInfo();
            upload.SetPartCount(3);
            upload.FinishPart(0);
            upload.FinishPart(2);
            Assert.False(upload.IsFullDone);
            Assert.Equal("+-+", upload.StatusPreview);

            upload.FinishPart(3);
            upload.FinishPart(-1);
            Assert.False(upload.IsFullDone);
            Assert.Equal(2, upload.LastPart);

            upload.SetPartCount(4);
            Assert.False(upload.IsFullDone);
            upload.FinishPart(1);
            upload.FinishPart(3);
            Assert.True(upload.IsFullDone);
            Assert.Equal("++++", upload.StatusPreview);
        }
    }
}
