/*
 * Writes text to a target file through a temporary file: create the directory, get a temporary
 * path, write and flush the text there, then atomically replace the target with it. Every file
 * operation goes through an ISidecarFileSystem. A failure comes back as a SidecarIoFailure naming
 * the stage and the exception message instead of being thrown. The policy decides whether every
 * exception becomes a failure or only storage-related types do; in both variants a finally block
 * deletes any temporary path still held.
 */
namespace OrganizedCrime.Core.Persistence
{
    public static class SidecarFileIO
    {
        /// <summary>
        /// Returns true with SidecarIoFailure.None on success and false with the failing stage
        /// otherwise; any policy other than StorageFailures picks the catch-all variant.
        /// </summary>
        public static bool TryWriteAtomically(
            ISidecarFileSystem fileSystem,
            string directory,
            string targetPath,
            string contents,
            SidecarExceptionPolicy policy,
            out SidecarIoFailure failure)
        {
            ArgumentNullException.ThrowIfNull(fileSystem);

            return policy != SidecarExceptionPolicy.StorageFailures
                ? TryWriteAtomicallyCatchAll(fileSystem, directory, targetPath, contents, out failure)
                : TryWriteAtomicallyFiltered(fileSystem, directory, targetPath, contents, out failure);
        }

        /// <summary>
        /// Turns an exception of any type from any stage into a failure result, so this variant
        /// never throws from the write steps.
        /// </summary>
        private static bool TryWriteAtomicallyCatchAll(
            ISidecarFileSystem fileSystem,
            string directory,
            string targetPath,
            string contents,
            out SidecarIoFailure failure)
        {
            // Non-null only between a successful CreateTemporaryPath and a successful replace; the
            // finally block deletes it while it is set.
            string? tempPath = null;
            // The cleanup catch swallows a DeleteFile exception only while this is non-null, so
            // the stage error is reported, not the cleanup error.
            Exception? activeException = null;
            try
            {
                try
                {
                    fileSystem.CreateDirectory(directory);
                }
                catch (Exception exception)
                {
                    failure = new SidecarIoFailure(SidecarIoStage.CreateDirectory, exception.Message);
                    return false;
                }

                try
                {
                    tempPath = fileSystem.CreateTemporaryPath(directory, targetPath);
                }
                catch (Exception exception)
                {
                    // tempPath is still null at this point, so the finally block has nothing to
                    // delete.
                    activeException = exception;
                    failure = new SidecarIoFailure(SidecarIoStage.CreateTemporaryPath, exception.Message);
                    return false;
                }

                try
                {
                    fileSystem.WriteAllTextAndFlush(tempPath, contents);
                }
                catch (Exception exception)
                {
                    activeException = exception;
                    failure = new SidecarIoFailure(SidecarIoStage.WriteTemporary, exception.Message);
                    return false;
                }

                try
                {
                    fileSystem.ReplaceAtomically(tempPath, targetPath);
                    // Clearing the path before returning stops the finally block from deleting
                    // after the replace has succeeded.
                    tempPath = null;
                    failure = SidecarIoFailure.None;
                    return true;
                }
                catch (Exception exception)
                {
                    activeException = exception;
                    failure = new SidecarIoFailure(SidecarIoStage.ReplaceAtomically, exception.Message);
                    return false;
                }
            }
            finally
            {
                if (tempPath is not null)
                {
                    try { fileSystem.DeleteFile(tempPath); }
                    catch when (activeException is not null) { }
                }
            }
        }

        /// <summary>
        /// Catches only IOException, UnauthorizedAccessException and InvalidOperationException,
        /// plus PlatformNotSupportedException around the replace; any other exception type leaves
        /// the method after the finally block runs.
        /// </summary>
        private static bool TryWriteAtomicallyFiltered(
            ISidecarFileSystem fileSystem,
            string directory,
            string targetPath,
            string contents,
            out SidecarIoFailure failure)
        {
            string? tempPath = null;
            try
            {
                try
                {
                    fileSystem.CreateDirectory(directory);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    failure = new SidecarIoFailure(SidecarIoStage.CreateDirectory, exception.Message);
                    return false;
                }

                // Not wrapped on its own: its storage exceptions reach the outer catch, which
                // reports them under the CreateTemporaryPath stage.
                tempPath = fileSystem.CreateTemporaryPath(directory, targetPath);

                try
                {
                    fileSystem.WriteAllTextAndFlush(tempPath, contents);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    failure = new SidecarIoFailure(SidecarIoStage.WriteTemporary, exception.Message);
                    return false;
                }

                try
                {
                    fileSystem.ReplaceAtomically(tempPath, targetPath);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException
                        or InvalidOperationException or PlatformNotSupportedException)
                {
                    failure = new SidecarIoFailure(SidecarIoStage.ReplaceAtomically, exception.Message);
                    return false;
                }

                failure = SidecarIoFailure.None;
                return true;
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException
                    or InvalidOperationException or PlatformNotSupportedException)
            {
                failure = new SidecarIoFailure(SidecarIoStage.CreateTemporaryPath, exception.Message);
                return false;
            }
            finally
            {
                // Deletes the temporary file whenever a path was obtained; cleanup exceptions of
                // the three listed types are swallowed, while any other type escapes the finally
                // block and replaces the method's result.
                if (tempPath is not null)
                {
                    try { fileSystem.DeleteFile(tempPath); }
                    catch (Exception cleanupException)
                        when (cleanupException is IOException or UnauthorizedAccessException or InvalidOperationException) { }
                }
            }
        }
    }
}
