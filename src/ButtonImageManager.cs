/*
 * Loads base.png from a directory as the background and every other PNG there as a button image.
 * For each button it finds the pixels that are not fully transparent, a bounding box, and where
 * the button sits in the background, then answers hit tests against those pixel sets. Saved
 * positions, boxes, pixel sets and key indexes are read from ButtonPositionConfig once in the
 * constructor and take priority over fresh analysis. Template matching against the background runs
 * only when a smaller button image has no usable saved position. SavePositions writes the current
 * button state back together with the merged key configurations from ButtonKeyConfig, and Dispose
 * saves before it releases the bitmaps.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Diagnostics;

namespace OblaNia
{
    /// <summary>
    /// 按键图片管理器
    /// </summary>
    public class ButtonImageManager
    {
        // 按键信息
        public class ButtonInfo
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public int KeyIndex { get; set; }
            /// <summary>
            /// Owned by the manager; Dispose disposes every button's bitmap.
            /// </summary>
            public Bitmap Image { get; set; }
            /// <summary>
            /// In the button image's own pixel coordinates and inclusive of both edges, so pixels
            /// at x=3 and x=7 give X=3, Width=5.
            /// </summary>
            public Rectangle BoundingBox { get; set; }
            /// <summary>
            /// Points in the button image's own coordinates. FindButtonAtPoint tests membership
            /// here, so a click must be turned into these coordinates first.
            /// </summary>
            public HashSet<Point> NonTransparentPixels { get; set; }
            /// <summary>
            /// Top-left of the button inside the background. For an image as large as the
            /// background it is set to the bounding box location instead.
            /// </summary>
            public Point Offset { get; set; } // 在背景图中的位置
        }

        // 非透明区域分析结果
        private class NonTransparentRegionResult
        {
            public Rectangle BoundingBox { get; set; }
            public HashSet<Point> Pixels { get; set; }
        }

        // 缓存
        private Dictionary<string, ButtonInfo> buttons;
        /// <summary>
        /// Stays null when base.png is missing, and in that case no button is loaded at all.
        /// </summary>
        private Bitmap baseImage;
        private string imageDirectory;
        /// <summary>
        /// Snapshots loaded once in the constructor and looked up by file name without extension in
        /// LoadButtonImage. SavePositions does not refresh them.
        /// </summary>
        private Dictionary<string, Point> savedPositions;
        private Dictionary<string, Rectangle> savedBoundingBoxes;
        private Dictionary<string, HashSet<Point>> savedNonTransparentPixels;
        private Dictionary<string, int> savedKeyIndexes;

        // 基准图片尺寸
        private const int BASE_IMAGE_WIDTH = 768;
        /// <summary>
        /// These constants are used only to range-check saved positions of smaller images. Size
        /// comparisons elsewhere use the loaded baseImage.
        /// </summary>
        private const int BASE_IMAGE_HEIGHT = 614;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="imageDir">图片目录路径</param>
        public ButtonImageManager(string imageDir)
        {
            imageDirectory = imageDir;
            buttons = new Dictionary<string, ButtonInfo>();
            
            // The saved dictionaries must be loaded before LoadButtonImages runs, because every
            // button lookup reads them.
            savedPositions = ButtonPositionConfig.LoadButtonPositions();
            savedBoundingBoxes = ButtonPositionConfig.LoadBoundingBoxes();
            savedNonTransparentPixels = ButtonPositionConfig.LoadNonTransparentPixels();
            savedKeyIndexes = ButtonPositionConfig.LoadKeyIndexes();
            
            LoadButtonImages();
        }

        /// <summary>
        /// 加载所有按键图片
        /// </summary>
        private void LoadButtonImages()
        {
            // A missing directory leaves buttons empty and baseImage null.
            if (!Directory.Exists(imageDirectory))
            {
                Debug.WriteLine($"按键图片目录不存在: {imageDirectory}");
                return;
            }

            // 加载背景图
            string baseImagePath = Path.Combine(imageDirectory, "base.png");
            if (File.Exists(baseImagePath))
            {
                // Copying into a new Bitmap gives a bitmap detached from the one Image.FromFile
                // returns; that returned image is disposed at once, which releases the file.
                using (var fileImage = Image.FromFile(baseImagePath))
                    baseImage = new Bitmap(fileImage);
                Debug.WriteLine($"加载背景图: {baseImagePath}, 尺寸: {baseImage.Width}x{baseImage.Height}");
            }
            else
            {
                Debug.WriteLine($"未找到背景图: {baseImagePath}");
                // Without a background no button is loaded, because LoadButtonImage compares every
                // image against baseImage's size.
                return;
            }

            // 加载所有按键图片（除了base.png）
            var imageFiles = Directory.GetFiles(imageDirectory, "*.png")
                .Where(f => !Path.GetFileName(f).Equals("base.png", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Each remaining PNG becomes a button keyed by its file name without extension. A file
            // that fails to load is logged and skipped inside LoadButtonImage.
            foreach (var imageFile in imageFiles)
            {
                string fileName = Path.GetFileNameWithoutExtension(imageFile);
                LoadButtonImage(fileName, imageFile);
            }
            
            Debug.WriteLine($"共加载 {buttons.Count} 个按键图片");
        }

        /// <summary>
        /// 加载单个按键图片
        /// </summary>
        private void LoadButtonImage(string buttonName, string filePath)
        {
            // Any exception here, such as an unreadable image, is caught below, so one bad file
            // does not stop the others from loading.
            try
            {
                Bitmap image;
                using (var fileImage = Image.FromFile(filePath))
                    image = new Bitmap(fileImage);
                
                // 优先使用保存的非透明像素集合
                // 如果不存在，才分析
                HashSet<Point> nonTransparentPixels = null;
                // Stays Empty when the saved pixel set exists but holds no points.
                Rectangle boundingBox = Rectangle.Empty;
                
                // A saved pixel set is used as it is, without checking it against the current
                // image, so the image is not scanned in that case.
                if (savedNonTransparentPixels != null && savedNonTransparentPixels.ContainsKey(buttonName))
                {
                    // 使用保存的非透明像素集合（这是保存时分析出来的，边界框是相对于这个集合计算的）
                    nonTransparentPixels = savedNonTransparentPixels[buttonName];
                    Debug.WriteLine($"按键 {buttonName} 使用保存的非透明像素集合，数量: {nonTransparentPixels.Count}");
                    
                    // 从保存的非透明像素集合重新计算边界框，确保一致性
                    if (nonTransparentPixels.Count > 0)
                    {
                        // These start values mean the first pixel sets all four bounds. The
                        // resulting box is inclusive, as in AnalyzeNonTransparentRegion.
                        int minX = int.MaxValue;
                        int minY = int.MaxValue;
                        int maxX = int.MinValue;
                        int maxY = int.MinValue;
                        
                        foreach (var pixel in nonTransparentPixels)
                        {
                            minX = Math.Min(minX, pixel.X);
                            minY = Math.Min(minY, pixel.Y);
                            maxX = Math.Max(maxX, pixel.X);
                            maxY = Math.Max(maxY, pixel.Y);
                        }
                        
                        boundingBox = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
                    }
                }
                else
                {
                    // 没有保存的非透明像素集合，需要分析
                    Debug.WriteLine($"按键 {buttonName} 没有保存的非透明像素集合，开始分析...");
                    // Reads every pixel of the image, so the cost grows with the image's area.
                    var analysisResult = AnalyzeNonTransparentRegion(image);
                    nonTransparentPixels = analysisResult.Pixels;
                    boundingBox = analysisResult.BoundingBox;
                    Debug.WriteLine($"按键 {buttonName} 分析完成，非透明像素数: {nonTransparentPixels.Count}");
                }
                
                // 判断是否是全尺寸图片（与背景图一样大）
                bool isFullSizeImage = (image.Width == baseImage.Width && image.Height == baseImage.Height);
                
                // 关键点：边界框有两种情况
                // 情况1：边界框在局部坐标系中（分析得到的，对于全尺寸图片，X和Y通常都大于0）
                // 情况2：边界框在背景图坐标系中（保存的，需要转换回局部坐标系用于绘制）
                
                if (savedBoundingBoxes != null && savedBoundingBoxes.ContainsKey(buttonName))
                {
                    // For an image smaller than the background, the saved box replaces the
                    // computed one with no range check. For a full-size image it must first pass
                    // the checks below.
                    var savedBoundingBox = savedBoundingBoxes[buttonName];
                    
                    if (isFullSizeImage)
                    {
                        // 全尺寸图片：需要判断保存的边界框是局部坐标还是背景图坐标
                        // 关键：保存的边界框可能三种情况：
                        //   1. 局部坐标系（用于绘制）
                        //   2. 背景图坐标系（用于定位）- 可能和局部坐标相同（X和Y都小）
                        //   3. 模糊情况：无法确定
                        
                        // 如果有保存的按键位置，可以用它来判断边界框是背景图坐标还是局部坐标
                        // 如果保存的边界框 = 保存的按键位置，很可能是背景图坐标
                        // 如果保存的边界框和按键位置差距很大，很可能是局部坐标
                        
                        if (savedPositions != null && savedPositions.ContainsKey(buttonName))
                        {
                            var savedPos = savedPositions[buttonName];
                            
                            // 判断边界框是否等于保存的按键位置（这是背景图坐标的特征）
                            bool originalBoundingBoxIsBackgroundCoord = (savedBoundingBox.X == savedPos.X && savedBoundingBox.Y == savedPos.Y);
                            
                            if (originalBoundingBoxIsBackgroundCoord)
                            {
                                // 原始保存的边界框就是背景图坐标（X=按键位置.X, Y = 按键位置.Y）
                                // 但边界框应该是局部坐标，且当前分析得到的边界框已经是正确的局部坐标
                                // 使用当前分析得到的边界框（数值更大）
                                Debug.WriteLine($"按键 {buttonName} 使用分析的边界框(局部坐标): {boundingBox} (保存的边界框是背景图坐标: {savedBoundingBox})");
                                // 保持当前分析得到的边界框
                            }
                            else
                            {
                                // 边界框和按键位置不同，可能是用户调整过边界框，或者是局部坐标系
                                // 检查边界框是否在合理范围内（相对于图片尺寸）
                                bool boundingBoxIsValidLocal = (
                                    savedBoundingBox.X >= 0 && savedBoundingBox.Y >= 0 &&
                                    savedBoundingBox.X + savedBoundingBox.Width <= image.Width &&
                                    savedBoundingBox.Y + savedBoundingBox.Height <= image.Height
                                );
                                
                                // Accepted only if it lies fully inside the image; X=700 with
                                // Width=100 on a 768-wide image fails because 800 > 768. Unlike
                                // the branch without a saved position, this check does not require
                                // a positive width or height.
                                if (boundingBoxIsValidLocal)
                                {
                                    // 边界框在合理范围内，可能是用户调整过的，优先使用
                                    boundingBox = savedBoundingBox;
                                    Debug.WriteLine($"按键 {buttonName} 使用保存的边界框(局部坐标): {boundingBox}");
                                }
                                else
                                {
                                    // 边界框超出范围，可能是背景图坐标或已损坏
                                    Debug.WriteLine($"按键 {buttonName} 使用分析的边界框(局部坐标): {boundingBox} (保存的边界框超出范围: {savedBoundingBox})");
                                    // 保持当前分析得到的边界框
                                }
                            }
                        }
                        else
                        {
                            // 没有保存的按键位置，无法判断边界框是局部坐标还是背景图坐标
                            // 检查边界框是否明显在背景图坐标系中（数值过大）
                            bool boundingBoxIsValidLocal = (
                                savedBoundingBox.X >= 0 && savedBoundingBox.Y >= 0 &&
                                savedBoundingBox.X + savedBoundingBox.Width <= image.Width &&
                                savedBoundingBox.Y + savedBoundingBox.Height <= image.Height &&
                                savedBoundingBox.Width > 0 &&
                                savedBoundingBox.Height > 0
                            );
                            
                            // Here a zero-sized saved box, such as Rectangle.Empty, is also
                            // rejected, and the computed box is kept.
                            if (boundingBoxIsValidLocal)
                            {
                                boundingBox = savedBoundingBox;
                                Debug.WriteLine($"按键 {buttonName} 使用保存的边界框(局部坐标): {boundingBox}");
                            }
                            else
                            {
                                Debug.WriteLine($"按键 {buttonName} 使用分析的边界框(局部坐标): {boundingBox} (保存的边界框无效: {savedBoundingBox})");
                            }
                        }
                    }
                    else
                    {
                        // 局部图片：使用保存的边界框
                        boundingBox = savedBoundingBox;
                        Debug.WriteLine($"按键 {buttonName} 使用保存的边界框: {boundingBox}");
                    }
                }
                
                // 查找按键在背景图中的位置
                Point positionInBaseImage;
                // For a full-size image the offset is simply the final box location, so any saved
                // position is ignored. FindButtonAtPoint does not subtract this offset for such
                // images.
                if (isFullSizeImage)
                {
                    // 全尺寸图片：背景图坐标 = 局部坐标，Offset使用边界框的位置（局部坐标）
                    // 对于全尺寸图片，Offset = 边界框位置（在背景图中的位置，由于尺寸相同，也是局部坐标）
                    positionInBaseImage = boundingBox.Location;
                    Debug.WriteLine($"按键 {buttonName} 全尺寸图片，Offset使用边界框位置(背景图坐标): {positionInBaseImage}");
                }
                else
                {
                    // 局部图片：先尝试使用保存的位置，如果没有则查找
                    if (savedPositions != null && savedPositions.ContainsKey(buttonName))
                    {
                        // Accepted when its top-left lies inside 768x614, even if the image would
                        // reach past the edge; for example (760,600) passes.
                        var savedPos = savedPositions[buttonName];
                        Debug.WriteLine($"按键 {buttonName} 检查保存的位置: ({savedPos.X}, {savedPos.Y}), 图片尺寸: {image.Width}x{image.Height}, 背景图尺寸: {BASE_IMAGE_WIDTH}x{BASE_IMAGE_HEIGHT}");
                        
                        // 检查保存的位置是否在有效范围内
                        if (savedPos.X >= 0 && savedPos.Y >= 0 && 
                            savedPos.X < BASE_IMAGE_WIDTH && savedPos.Y < BASE_IMAGE_HEIGHT)
                        {
                            // 保存的位置在有效范围内，直接使用
                            positionInBaseImage = savedPos;
                            Debug.WriteLine($"按键 {buttonName} 使用保存的位置(背景图坐标): {positionInBaseImage}");
                        }
                        else
                        {
                            // 保存的位置超出范围，重新查找
                            positionInBaseImage = FindButtonPositionInBase(image, boundingBox);
                            Debug.WriteLine($"按键 {buttonName} 保存的位置超出范围，重新查找: {positionInBaseImage}");
                        }
                    }
                    else
                    {
                        // 没有保存的位置，自动查找
                        positionInBaseImage = FindButtonPositionInBase(image, boundingBox);
                        Debug.WriteLine($"按键 {buttonName} 自动查找位置(背景图坐标): {positionInBaseImage}");
                    }
                }

                // 从文件名获取KeyIndex（如果文件名是KEY0, KEY1等格式）
                int keyIndex = -1;
                // A saved index wins over the name. Otherwise a name such as KEY12 gives 12, while
                // KEY or KEYA leaves -1.
                if (savedKeyIndexes != null && savedKeyIndexes.ContainsKey(buttonName))
                {
                    keyIndex = savedKeyIndexes[buttonName];
                }
                else
                {
                    // 尝试从文件名解析KeyIndex
                    if (buttonName.StartsWith("KEY", StringComparison.OrdinalIgnoreCase))
                    {
                        string numStr = buttonName.Substring(3);
                        if (int.TryParse(numStr, out int num))
                        {
                            keyIndex = num;
                        }
                    }
                }

                // DisplayName starts out equal to Name.
                var buttonInfo = new ButtonInfo
                {
                    Name = buttonName,
                    DisplayName = buttonName,
                    KeyIndex = keyIndex,
                    Image = image,
                    BoundingBox = boundingBox,
                    NonTransparentPixels = nonTransparentPixels,
                    Offset = positionInBaseImage
                };

                // The default Dictionary comparer is case-sensitive, so GetButton must use the
                // exact file-name casing.
                buttons[buttonName] = buttonInfo;
                Debug.WriteLine($"加载按键: {buttonName}, 图片尺寸: {image.Width}x{image.Height}, 边界框(局部坐标): {boundingBox}, 偏移(背景图坐标): {positionInBaseImage}, 非透明像素数: {nonTransparentPixels?.Count ?? 0}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"加载按键图片失败 {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// 分析图片中非透明区域
        /// </summary>
        private NonTransparentRegionResult AnalyzeNonTransparentRegion(Bitmap image)
        {
            // Any alpha above zero counts, so faint edge pixels belong to the button. A fully
            // transparent image yields an empty set and Rectangle.Empty.
            var pixels = new HashSet<Point>();
            int minX = int.MaxValue, minY = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue;

            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    var pixel = image.GetPixel(x, y);
                    if (pixel.A > 0) // 非完全透明
                    {
                        pixels.Add(new Point(x, y));
                        minX = Math.Min(minX, x);
                        minY = Math.Min(minY, y);
                        maxX = Math.Max(maxX, x);
                        maxY = Math.Max(maxY, y);
                    }
                }
            }

            // Width and height count both end pixels, so a single opaque pixel at (5,9) gives
            // (5,9,1,1).
            var boundingBox = pixels.Count > 0
                ? new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1)
                : Rectangle.Empty;

            return new NonTransparentRegionResult
            {
                BoundingBox = boundingBox,
                Pixels = pixels
            };
        }

        /// <summary>
        /// 在背景图中查找按键位置
        /// </summary>
        private Point FindButtonPositionInBase(Bitmap buttonImage, Rectangle buttonBoundingBox)
        {
            // Point.Empty is (0,0), and callers store it as the offset.
            if (baseImage == null || buttonImage == null)
                return Point.Empty;

            // 如果按键尺寸与背景图一致，直接返回边界框位置
            if (buttonImage.Width == baseImage.Width && buttonImage.Height == baseImage.Height)
            {
                // A same-size image needs no search, because the box location is already a
                // background position.
                if (buttonBoundingBox.Width > 0 && buttonBoundingBox.Height > 0)
                {
                    return buttonBoundingBox.Location;
                }
                return Point.Empty;
            }

            // 在背景图中查找匹配位置
            Point bestMatch = Point.Empty;
            // Starting at 0 means only a position with at least one matching sample can win. On a
            // tie the first position found is kept, scanning rows top to bottom and each row left
            // to right.
            double bestScore = 0;
            
            // Kept at least 1, so a box as wide as the background still tries x=0.
            int searchRangeX = Math.Max(1, baseImage.Width - buttonBoundingBox.Width);
            int searchRangeY = Math.Max(1, baseImage.Height - buttonBoundingBox.Height);
            
            // The step is a twentieth of the smaller range, clamped to 1..10. Example: a 100x80
            // box on a 768x614 background gives ranges 668 and 534, 534/20 = 26, so the step is
            // 10.
            int stepSize = Math.Max(1, Math.Min(10, Math.Min(searchRangeX, searchRangeY) / 20));
            
            for (int y = 0; y < searchRangeY; y += stepSize)
            {
                for (int x = 0; x < searchRangeX; x += stepSize)
                {
                    double score = CalculateMatchScore(baseImage, buttonImage, new Point(x, y), buttonBoundingBox);
                    
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestMatch = new Point(x, y);
                    }
                }
            }
            
            // Below 0.3, fewer than 30% of the sampled button pixels land on non-transparent
            // background pixels, so the box's own location is returned instead.
            if (bestScore < 0.3)
            {
                return buttonBoundingBox.Location;
            }
            
            return bestMatch;
        }

        /// <summary>
        /// 计算匹配得分
        /// </summary>
        private double CalculateMatchScore(Bitmap baseImg, Bitmap buttonImg, Point offset, Rectangle featureRect)
        {
            // Samples every second row and column of featureRect and counts only button pixels
            // with alpha above zero. The score is the share of those samples whose background
            // pixel at the same offset also has alpha above zero. Only alpha is compared, never
            // colour.
            int matches = 0;
            int samples = 0;
            
            // The cap limits the cost of each candidate. Because rows are scanned from the top, a
            // large box is scored mostly from its upper rows.
            int maxSamples = 100;
            
            for (int y = 0; y < featureRect.Height && (offset.Y + y) < baseImg.Height && samples < maxSamples; y += 2)
            {
                for (int x = 0; x < featureRect.Width && (offset.X + x) < baseImg.Width && samples < maxSamples; x += 2)
                {
                    int buttonX = featureRect.X + x;
                    int buttonY = featureRect.Y + y;
                    
                    // Points outside the button image are skipped and do not count as samples.
                    if (buttonX >= buttonImg.Width || buttonY >= buttonImg.Height)
                        continue;
                    
                    var buttonPixel = buttonImg.GetPixel(buttonX, buttonY);
                    if (buttonPixel.A > 0)
                    {
                        samples++;
                        var basePixel = baseImg.GetPixel(offset.X + x, offset.Y + y);
                        if (basePixel.A > 0)
                        {
                            matches++;
                        }
                    }
                }
            }
            
            // A region with no opaque samples scores 0, so it can never become the best match.
            return samples > 0 ? (double)matches / samples : 0;
        }

        /// <summary>
        /// 根据图像坐标查找对应的按键
        /// </summary>
        public ButtonInfo FindButtonAtPoint(Point imagePoint)
        {
            // Returns the first button, in dictionary enumeration order, whose pixel set contains
            // the point; overlapping buttons are not ranked. Full-size images use the point
            // unchanged, while smaller ones subtract Offset. Example: with Offset (200,100), a
            // click at (215,130) checks local (15,30).
            foreach (var kvp in buttons)
            {
                var button = kvp.Value;
                // A button without a pixel set can never be hit.
                if (button.Image == null || button.NonTransparentPixels == null)
                    continue;

                // 计算相对于按键图片的坐标（全尺寸图片的像素本身就是背景图坐标，其Offset是边界框位置，不能再减）
                bool isFullSizeImage = button.Image.Width == baseImage.Width && button.Image.Height == baseImage.Height;
                var localPoint = isFullSizeImage ? imagePoint : new Point(
                    imagePoint.X - button.Offset.X,
                    imagePoint.Y - button.Offset.Y
                );

                // 检查是否在非透明像素集合中
                if (localPoint.X >= 0 && localPoint.X < button.Image.Width &&
                    localPoint.Y >= 0 && localPoint.Y < button.Image.Height &&
                    button.NonTransparentPixels.Contains(localPoint))
                {
                    Debug.WriteLine($"找到按键 {button.Name}: 背景图坐标({imagePoint.X}, {imagePoint.Y}) -> 局部坐标({localPoint.X}, {localPoint.Y}), 偏移(背景图坐标)({button.Offset.X}, {button.Offset.Y})");
                    return button;
                }
            }

            // Returned when no button contains the point, including after Dispose has cleared the
            // buttons.
            return null;
        }

        /// <summary>
        /// 获取背景图
        /// </summary>
        public Bitmap GetBaseImage()
        {
            // Null when base.png was not found, or after Dispose.
            return baseImage;
        }

        /// <summary>
        /// 获取按键信息
        /// </summary>
        public Dictionary<string, ButtonInfo> GetAllButtons()
        {
            // Returns the live dictionary, so a caller's changes affect hit testing and saving.
            return buttons;
        }

        /// <summary>
        /// 获取指定按键
        /// </summary>
        public ButtonInfo GetButton(string name)
        {
            return buttons.ContainsKey(name) ? buttons[name] : null;
        }

        /// <summary>
        /// 保存按键位置配置
        /// 同时保存按键配置数据（如果有待保存的配置），确保两者同时保存
        /// </summary>
        public void SavePositions()
        {
            // Builds one snapshot of every loaded button plus the key configurations and hands all
            // of it to ButtonPositionConfig in a single call. Pending edits are cleared only after
            // that call returns; if it throws, they stay pending for a later save.
            var positions = new Dictionary<string, Point>();
            var boundingBoxes = new Dictionary<string, Rectangle>();
            var nonTransparentPixels = new Dictionary<string, HashSet<Point>>();
            var keyIndexes = new Dictionary<string, int>();
            var keyConfigs = new Dictionary<int, ButtonKeyConfigData>();
            
            // 保存按键位置信息
            foreach (var kvp in buttons)
            {
                // Offsets are saved for every button, including full-size ones. On reload their
                // offset is recomputed from the box, and the saved one is only used to judge the
                // saved box.
                positions[kvp.Key] = kvp.Value.Offset;
                boundingBoxes[kvp.Key] = kvp.Value.BoundingBox;
                // The same HashSet instances are passed on, so what gets saved is exactly what hit
                // testing uses.
                nonTransparentPixels[kvp.Key] = kvp.Value.NonTransparentPixels;
                // -1 is saved for buttons that have no index.
                keyIndexes[kvp.Key] = kvp.Value.KeyIndex;
            }
            
            // 加载已保存的按键配置（从文件）
            var existingConfigs = ButtonKeyConfig.LoadAllConfigs();
            
            // 如果存在，复制到新字典
            foreach (var config in existingConfigs.Values)
            {
                // Each config is keyed by its own KeyIndex, not by the key it was loaded under.
                keyConfigs[config.KeyIndex] = config;
            }
            
            // 获取待保存的配置（这些配置还没有写入文件）
            var pendingConfigs = ButtonKeyConfig.GetPendingConfigs();
            
            // 合并待保存的配置（待保存的配置会覆盖已存在的配置）
            foreach (var kvp in pendingConfigs)
            {
                // The order is file contents, then pending overrides, then deletions, so a
                // deletion removes even an entry that exists in the file.
                keyConfigs[kvp.Value.KeyIndex] = kvp.Value;
            }
            
            // 获取已删除的配置列表
            var deletedConfigs = ButtonKeyConfig.GetDeletedConfigs();
            
            // 从保存列表中移除已删除的配置
            foreach (var keyIndex in deletedConfigs)
            {
                if (keyConfigs.ContainsKey(keyIndex))
                {
                    keyConfigs.Remove(keyIndex);
                }
            }
            
            // 同时保存位置信息和按键配置，确保两者同时保存成功或失败
            ButtonPositionConfig.SaveButtonPositions(positions, boundingBoxes, nonTransparentPixels, keyIndexes, keyConfigs);
            
            // 清空待保存的配置和删除标记（统一保存完成）
            ButtonKeyConfig.ClearPendingConfigs();
        }

        /// <summary>
        /// 更新按键位置
        /// </summary>
        public void UpdateButtonPosition(string buttonName, Point offset)
        {
            if (buttons.ContainsKey(buttonName))
            {
                // Unknown names are ignored. The change stays in memory until SavePositions, and
                // for a full-size image it does not affect hit testing, which ignores Offset for
                // such images.
                buttons[buttonName].Offset = offset;
                Debug.WriteLine($"更新按键 {buttonName} 的位置(背景图坐标): {offset}");
            }
        }

        /// <summary>
        /// 更新按键边界框（用于保存局部图片的边界框）
        /// </summary>
        public void UpdateButtonBoundingBox(string buttonName, Rectangle boundingBox)
        {
            if (buttons.ContainsKey(buttonName))
            {
                // The pixel set is left unchanged, so hit testing is unaffected. The box matters
                // on reload and in FindButtonPositionInBase.
                buttons[buttonName].BoundingBox = boundingBox;
                Debug.WriteLine($"更新按键 {buttonName} 的边界框(局部坐标): {boundingBox}");
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Saves first, while the bitmaps and buttons still exist, then releases the background
            // and each button image. Every step catches and logs its own errors, so one failure
            // does not stop the rest. Afterwards baseImage is null and buttons is empty.
            try
            {
                // 安全地保存位置配置，避免访问已释放的资源
                try
                {
                    // SEHException is caught separately only to log a different message; either
                    // kind ends the save step without rethrowing.
                    SavePositions();
                }
                catch (System.Runtime.InteropServices.SEHException ex)
                {
                    // GdiPlus系统异常，记录但不中断
                    Debug.WriteLine($"保存位置配置时发生系统异常（SEHException）: {ex.Message}");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"保存位置配置时发生错误: {ex.Message}");
                }
                
                // 按顺序释放资源，避免重复释放或访问已释放资源
                // 1. 先释放背景图
                if (baseImage != null)
                {
                    try
                    {
                        baseImage.Dispose();
                    }
                    catch (System.Runtime.InteropServices.SEHException ex)
                    {
                        Debug.WriteLine($"释放背景图时发生系统异常（SEHException）: {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"释放背景图时发生错误: {ex.Message}");
                    }
                    finally
                    {
                        // Set to null even when Dispose threw, so a second call skips this step.
                        baseImage = null;
                    }
                }
                
                // 2. 释放所有按键图片
                if (buttons != null)
                {
                    foreach (var button in buttons.Values)
                    {
                        if (button != null && button.Image != null)
                        {
                            try
                            {
                                button.Image.Dispose();
                            }
                            catch (System.Runtime.InteropServices.SEHException ex)
                            {
                                Debug.WriteLine($"释放按键图片 {button.Name} 时发生系统异常（SEHException）: {ex.Message}");
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine($"释放按键图片 {button.Name} 时发生错误: {ex.Message}");
                            }
                        }
                    }
                    // After clearing, FindButtonAtPoint returns null for every point.
                    buttons.Clear();
                }
            }
            catch (System.Runtime.InteropServices.SEHException ex)
            {
                Debug.WriteLine($"Dispose时发生系统异常（SEHException）: {ex.Message}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Dispose时发生错误: {ex.Message}");
            }
        }
    }
}
