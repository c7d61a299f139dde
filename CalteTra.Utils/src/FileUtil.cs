using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using CalteTra.Model;

namespace CalteTra.Utils
{
    public static class FileUtil
    {
        /// <summary>
        /// WebSitePath must be the folder that holds wwwroot, and paths are joined with
        /// backslashes. Returns a site-relative URL, or "" when the thumbnail save throws;
        /// ErrMessage can be set even when a URL is returned, as in the file-not-found case.
        /// </summary>
        public static string GetFileImg(string WebSitePath, FileModel mFileModel, string DestinationFilePath, string SmallPicFileDestinationPath, out string ErrMessage)
        {
            ErrMessage = "";
            string dealPath = WebSitePath + @"\wwwroot\Exe\ffmpeg.exe";
            string path = WebSitePath + @"\wwwroot\uploads";
            string f_files_img = "";
            // An empty result means no frame was produced. The branch below relies on this to
            // decide whether Newfile is a usable source picture.
            string Newfile = VideoUtil.GetVideoThumbnail(dealPath, mFileModel.f_file_extensions, DestinationFilePath, SmallPicFileDestinationPath, out ErrMessage);

            // Only the file name of SmallPicFileDestinationPath is used; its folder is ignored and
            // the thumbnail always lands in uploads\SmallPic.
            string fileName = Path.GetFileName(SmallPicFileDestinationPath);
            if (Newfile == "")
            {
                // A non-image with no extracted frame falls back to ImgUtils.GetImg. That returns
                // a type icon, or the passed f_files_name for video, image and audio extensions.
                if (mFileModel.f_type != "图片")
                {
                    f_files_img = ImgUtils.GetImg(mFileModel.f_file_extensions, mFileModel.f_files_name);
                }
                else
                {
                    f_files_img = @"/uploads/SmallPic/" + fileName;
                }
            }
            else
            {
                f_files_img = @"/uploads/SmallPic/" + fileName;
            }
            // Only these two types are resized; every other type keeps the path chosen above.
            if (mFileModel.f_type == "图片" || mFileModel.f_type == "视频")
            {
                string SourcePicPath = "";
                if (mFileModel.f_type == "图片")
                {
                    SourcePicPath = DestinationFilePath;
                }
                else
                {
                    SourcePicPath = Newfile;
                }
                // If the source is missing, the else branch only records ErrMessage, and the
                // fallback path chosen above is still returned.
                if (System.IO.File.Exists(SourcePicPath))
                {
                    using (Image image = Image.Load(SourcePicPath))
                    {
                        image.Mutate(x =>
                        {
                            x.AutoOrient();
                        });

                        int originalWidth = image.Width;
                        int originalHeight = image.Height;

                        int targetMaxSize = 500; // 目标最大尺寸

                        int newWidth, newHeight;

                        // Example: 4000x3000 gives newWidth 500 and newHeight
                        // (int)(3000f/4000*500) = 375. A square image takes the else branch and
                        // becomes 500x500. Pictures smaller than 500 pixels are scaled up, and the
                        // truncating cast can round a side down by one.
                        if (originalWidth > originalHeight)
                        {
                            // 横向更长，固定宽度为500
                            newWidth = targetMaxSize;
                            newHeight = (int)((float)originalHeight / originalWidth * targetMaxSize);
                        }
                        else
                        {
                            // 纵向更长，固定高度为500
                            newHeight = targetMaxSize;
                            newWidth = (int)((float)originalWidth / originalHeight * targetMaxSize);
                        }

                        image.Mutate(x => x.Resize(newWidth, newHeight));
                        // Example: "abc_800_600.jpg" keeps "abc" and becomes "abc_500_375.jpg". A
                        // name without an underscore keeps its whole text, so "pic.png" becomes
                        // "pic.png_500_375.jpg".
                        var fileNameSplit = fileName.Split('_')[0];
                        fileName = fileNameSplit + "_" + newWidth.ToString() + "_" + newHeight.ToString() + ".jpg";
                        string SmallPicPath = Path.Combine(path, "SmallPic", fileName);
                        f_files_img = @"/uploads/SmallPic/" + fileName;


                        try
                        {
                            string directoryPath = Path.GetDirectoryName(SmallPicPath);
                            if (!Directory.Exists(directoryPath))
                            {
                                //创建相对路径的目录
                                Directory.CreateDirectory(directoryPath);
                            }
                            // ImageSharp chooses the encoder from the ".jpg" extension, so the
                            // thumbnail is written as JPEG whatever the source format.
                            image.Save(SmallPicPath);
                        }
                        catch (Exception ex)
                        {
                            ErrMessage = "保存缩略图失败，路径：" + SmallPicPath + "。错误详情：" + ex.Message;
                            return "";
                        }


                    }
                    // The extracted frame is only an intermediate file and is removed once the
                    // resized copy exists. For images, the uploaded original at
                    // DestinationFilePath is kept.
                    if (mFileModel.f_type == "视频" && System.IO.File.Exists(Newfile))
                        System.IO.File.Delete(Newfile);
                }
                else
                {
                    // The whole model is serialized so the message shows which record pointed at
                    // the missing file.
                    ErrMessage = "文件不存在，路径：" + SourcePicPath + "\r\n" +
                                 JsonConvert.SerializeObject(mFileModel);
                }
            }


            return f_files_img;
        }

        /// <summary>
        /// Follows the same steps as GetFileImg but returns a tuple. Loading, resizing, saving and
        /// scheduling the frame deletion all sit in one try, so an exception in any of them yields
        /// ("", message).
        /// </summary>
        public static async Task<(string f_files_img, string ErrMessage)> GetFileImgAsync(string WebSitePath, FileModel mFileModel, string DestinationFilePath, string SmallPicFileDestinationPath)
        {
            string ErrMessage = "";
            string dealPath = WebSitePath + @"\wwwroot\Exe\ffmpeg.exe";
            string WebsiteUploadsFolderPath = WebSitePath + @"\wwwroot\uploads";
            string f_files_img = "";
            (string VideoThumbnailFilePath, string ErrorMessage) result = await VideoUtil.GetVideoThumbnailAsync(dealPath, mFileModel.f_file_extensions, DestinationFilePath, SmallPicFileDestinationPath);
            string VideoThumbnailFilePath = result.VideoThumbnailFilePath;
            ErrMessage = result.ErrorMessage;
            string small_pic = Path.GetFileName(SmallPicFileDestinationPath);
            // IsNullOrEmpty treats both a null and an empty result as "no frame extracted".
            if (string.IsNullOrEmpty(VideoThumbnailFilePath))
            {
                if (mFileModel.f_type != "图片")
                {
                    f_files_img = ImgUtils.GetImg(mFileModel.f_file_extensions, mFileModel.f_files_name);
                }
                else
                {
                    f_files_img = @"/uploads/SmallPic/" + small_pic;
                }
            }
            else
            {
                f_files_img = @"/uploads/SmallPic/" + small_pic;
            }
            if (mFileModel.f_type == "图片" || mFileModel.f_type == "视频")
            {
                string SourcePicPath;
                if (mFileModel.f_type == "图片")
                {
                    SourcePicPath = DestinationFilePath;
                }
                else
                {
                    SourcePicPath = VideoThumbnailFilePath;
                }
                if (System.IO.File.Exists(SourcePicPath))
                {
                    try
                    {
                        using (Image image = await Image.LoadAsync(SourcePicPath))
                        {
                            image.Mutate(x =>
                            {
                                x.AutoOrient();
                            });

                            int originalWidth = image.Width;
                            int originalHeight = image.Height;

                            int targetMaxSize = 500; // 目标最大尺寸

                            int newWidth, newHeight;

                            if (originalWidth > originalHeight)
                            {
                                // 横向更长，固定宽度为500
                                newWidth = targetMaxSize;
                                newHeight = (int)((float)originalHeight / originalWidth * targetMaxSize);
                            }
                            else
                            {
                                // 纵向更长，固定高度为500
                                newHeight = targetMaxSize;
                                newWidth = (int)((float)originalWidth / originalHeight * targetMaxSize);
                            }

                            image.Mutate(x => x.Resize(newWidth, newHeight));
                            var fileNameSplit = small_pic.Split('_')[0];
                            small_pic = fileNameSplit + "_" + newWidth.ToString() + "_" + newHeight.ToString() + ".jpg";
                            string SmallPicPath = Path.Combine(WebsiteUploadsFolderPath, "SmallPic", small_pic);
                            f_files_img = @"/uploads/SmallPic/" + small_pic;
                            string directoryPath = Path.GetDirectoryName(SmallPicPath);
                            if (!Directory.Exists(directoryPath))
                            {
                                //创建相对路径的目录
                                Directory.CreateDirectory(directoryPath);
                            }
                            await image.SaveAsync(SmallPicPath);

                        }
                        if (mFileModel.f_type == "视频" && System.IO.File.Exists(VideoThumbnailFilePath))
                        {
                            // The deletion is fire-and-forget: the method returns without waiting,
                            // and an exception thrown by Delete stays on the discarded task.
                            _ = Task.Run(() =>
                            {
                                System.IO.File.Delete(VideoThumbnailFilePath);
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // The message names the source picture path, not the SmallPic target.
                        ErrMessage = "保存缩略图失败，路径：" + SourcePicPath + "。错误详情：" + ex.Message;
                        return ("", ErrMessage);
                    }
                }
                else
                {
                    ErrMessage = "文件不存在，路径：" + SourcePicPath + "\r\n" +
                                 JsonConvert.SerializeObject(mFileModel);
                }
            }
            return (f_files_img, ErrMessage);
        }
    }
}
