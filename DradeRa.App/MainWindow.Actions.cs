/*
 * Handles the main window's actions: it lays out the stage and list area for the kind of file
 * dropped, fills the stage with a preview, and routes keys and clicks to operations.
 * ShowKindWorkspace picks a stage kind from the drop, sizes the two grid rows, and then hands off
 * to the PDF workspace, the media workspace, or FillStage. OnKeyDown turns keys into command ids
 * through ShortcutMap. RunCommand handles some ids itself and sends others through RunActionById,
 * which looks the id up in _allActions and passes it to RunAction's big dispatch. ApplyFilter
 * rebuilds _rows from _allRows, either as one folder level of an archive or as a flat list
 * filtered by name. The image helpers take the image-kind files from _pendingSources and queue
 * them, so list order and _pendingSources must stay in step.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DradeRa.Ui;

namespace DradeRa.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A mixed drop becomes FileKind.Other, so it gets only the list. The image and text stage is
    /// cleared first so the previous file's preview never shows under the new drop.
    /// </summary>
    void ShowKindWorkspace(DropResult drop)
    {
        _stageKind = drop.Mixed ? FileKind.Other : drop.DominantKind;
        _stageSummary = string.Empty;
        StageImage.Visibility = Visibility.Collapsed;
        StageImage.Source = null;
        StageTextScroll.Visibility = Visibility.Collapsed;
        StageText.Text = string.Empty;

        // Only these five kinds get a stage. Any other kind, including a mixed drop, falls through
        // to a layout where the list fills the whole area.
        bool showKindStage = _stageKind == FileKind.Image
            || _stageKind == FileKind.Document
            || _stageKind == FileKind.Pdf
            || _stageKind == FileKind.Video
            || _stageKind == FileKind.Audio;

        // A PDF drop with at least one file uses the PDF workspace instead of KindStage, so
        // KindStage is collapsed even though the stage row gets space.
        bool showPdfProducts = showKindStage && _stageKind == FileKind.Pdf && drop.Files.Count > 0;
        if (!showPdfProducts) HidePdfWorkspace();
        KindStage.Visibility = showKindStage && !showPdfProducts ? Visibility.Visible : Visibility.Collapsed;

        StageRow.Height = showKindStage ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // With a stage, the list appears only for more than one row. Its height is 50 plus 36 per
        // row, capped at 220: 2 rows give 122, 4 give 194, and 5 or more give 220.
        bool showList = !showKindStage || _rows.Count > 1;
        EntryList.Visibility = showList ? Visibility.Visible : Visibility.Collapsed;
        ListRow.Height = !showKindStage
            ? new GridLength(1, GridUnitType.Star)
            : showList ? new GridLength(Math.Min(220, 50 + 36 * _rows.Count)) : new GridLength(0);

        // Media reverses the split. The list is always shown, takes the star height with a minimum
        // of 100, and the stage row shrinks to its content.
        bool showMedia = showKindStage && (_stageKind == FileKind.Video || _stageKind == FileKind.Audio);
        ListRow.MinHeight = showMedia ? 100 : 0;
        if (showMedia)
        {
            EntryList.Visibility = Visibility.Visible;
            ListRow.Height = new GridLength(1, GridUnitType.Star);
            StageRow.Height = GridLength.Auto;
        }
        // The media workspace is hidden after the layout is set, so a switch away from video or
        // audio drops its controls.
        if (!showMedia) HideMediaWorkspace();

        if (!showKindStage) return;

        // Selects the first row when nothing is selected, so the index used below points at a real
        // file.
        if (_rows.Count > 0 && EntryList.SelectedIndex < 0) EntryList.SelectedIndex = 0;

        if (showPdfProducts)
        {
            ShowPdfWorkspace(drop.Files);
            return;
        }

        if (showMedia)
        {
            ShowMediaWorkspace(drop.Files);
            return;
        }

        // The selected index is clamped into drop.Files: -1 gives 0, and 7 with 3 files gives 2.
        // An empty file list passes an empty string, which FillStage reports as nothing to show.
        FillStage(drop.Files.Count > 0 ? drop.Files[Math.Max(0, Math.Min(EntryList.SelectedIndex, drop.Files.Count - 1))] : string.Empty);
    }

    /// <summary>
    /// The branch depends on _stageKind having been set beforehand. Image shows a bitmap, Document
    /// and Pdf show extracted text, and every other kind reaches the encoder report at the end. A
    /// missing or empty path only sets the note.
    /// </summary>
    void FillStage(string path)
    {
        if (path.Length == 0 || !File.Exists(path))
        {
            StageNote.Text = "보일 것이 없습니다";
            return;
        }

        var name = Path.GetFileName(path);
        long size = 0;
        // If the size cannot be read it stays 0 and shows as such in the summary.
        try { size = new FileInfo(path).Length; } catch { }

        if (_stageKind == FileKind.Image)
        {
            try
            {
                // The file is read once into memory, and the same bytes feed both the display
                // bitmap and the dimension decoder below. OnLoad decodes at EndInit, so the bitmap
                // no longer needs its stream. Freeze then makes it immutable.
                var bytes = System.IO.File.ReadAllBytes(path);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(bytes, writable: false);
                // The decode width is capped at 1400 pixels to bound memory. Because of that the
                // bitmap's size is not the true size, and the real width and height are read
                // separately below.
                bmp.DecodePixelWidth = 1400;
                bmp.EndInit();
                bmp.Freeze();

                // A failure to read the dimensions is swallowed and shows as 0×0, without losing
                // the preview.
                int w = 0, h = 0;
                try
                {
                    using var ms = new MemoryStream(bytes, writable: false);
                    var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(ms,
                        System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    w = decoder.Frames[0].PixelWidth;
                    h = decoder.Frames[0].PixelHeight;
                }
                catch { }

                // Source and visibility are set only after the bitmap loads. On failure the catch
                // writes only the summary, and the image stays as it was.
                StageImage.Source = bmp;
                StageImage.Visibility = Visibility.Visible;
                _stageSummary = "그림 " + name + " · " + w + "×" + h + " · " + ByteFormat.Human(size);
            }
            catch (Exception ex)
            {
                _stageSummary = "그림 " + name + " · 못 읽었습니다: " + Labels.ErrorLine(ex);
            }

            StageNote.Text = _stageSummary;
            return;
        }

        if (_stageKind == FileKind.Document || _stageKind == FileKind.Pdf)
        {
            string text = string.Empty;
            string head = string.Empty;
            try
            {
                // The lowercased extension chooses the extractor, so ".PDF" and ".pdf" are treated
                // alike.
                var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".pdf")
                {
                    var t = DradeRa.Core.Formats.Pdf.PdfTextExtract.Read(System.IO.File.ReadAllBytes(path));
                    // A failed extraction shows its error, or a fixed message, in the text area.
                    // The page count is still added to the header.
                    text = t.Ok ? t.Text : (t.Error ?? "글자를 못 뽑았습니다");
                    head = " · " + t.PageCount + "쪽";
                }
                else if (ext == ".txt" || ext == ".md" || ext == ".csv" || ext == ".log")
                {
                    var bytes = System.IO.File.ReadAllBytes(path);
                    // Bytes that pass UTF-8 validation are decoded as code page 65001. Anything
                    // else is decoded as 949.
                    text = DradeRa.Core.Text.CodePageDetector.Decode(bytes,
                        DradeRa.Core.Text.Utf8Validator.IsValid(bytes) ? 65001 : 949);
                }
                else
                {
                    // Every other extension is opened as a zip container, and text is pulled from
                    // its entries. The error shown is the document error if there is one, then the
                    // container error, then a fixed message.
                    var bag = DradeRa.Core.Documents.ZipEntryBag.ReadFile(path);
                    var doc = bag.Ok ? DradeRa.Core.Documents.DocText.Extract(bag.Entries) : null;
                    text = doc is { Ok: true } ? doc.Text : (doc?.Error ?? bag.Error ?? "글자를 못 뽑았습니다");
                }
            }
            catch (Exception ex) { text = "못 읽었습니다: " + Labels.ErrorLine(ex); }

            // Text is cut to 4,000 characters and a note line is added. A 10,000-character file
            // shows its first 4,000 plus the note.
            if (text.Length > 4000) text = text[..4000] + "\n… (앞 4,000자만 보입니다)";
            StageText.Text = text;
            StageTextScroll.Visibility = Visibility.Visible;
            _stageSummary = (_stageKind == FileKind.Pdf ? "PDF " : "글 ") + name + head + " · " + ByteFormat.Human(size);
            StageNote.Text = _stageSummary;
            return;
        }

        // Video and audio land here. The encoder choice for H.264 is measured and described. When
        // ffmpeg is not found, null is passed as the encoder list and the text says encoding is
        // impossible. Any exception becomes an error line rather than breaking the stage.
        string capsLine;
        try
        {
            var caps = DradeRa.Core.Media.FfmpegCapsCache.GetOrMeasure();
            var pick = DradeRa.Core.Media.Encode.EnginePicker.Choose(DradeRa.Core.Media.Encode.VideoCodecKind.H264,
                caps.FfmpegFound ? caps.Encoders : null);
            capsLine = caps.FfmpegFound
                ? "인코딩 장치: " + pick.Label + " (" + pick.EncoderName + ") — " + pick.Reason
                : "인코딩 장치: ffmpeg 가 없어 인코딩할 수 없습니다 (이 PC 가 되는 것 참고)";
        }
        catch (Exception ex) { capsLine = "인코딩 장치: 못 쟀습니다 - " + Labels.ErrorLine(ex); }

        _stageSummary = (_stageKind == FileKind.Video ? "영상 " : "오디오 ") + name + " · " + ByteFormat.Human(size);
        StageNote.Text = _stageSummary;
        StageText.Text = capsLine + "\n\n「영상 바꾸기 · 빠른 설정」을 누르면 프리셋을 고르고, 코덱 · 화질 · 해상도 · 화면 비율 · 프레임 · 오디오를 하나하나 정할 수 있습니다. 자세한 정보는 「파일 정보」.";
        StageTextScroll.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns the window to the list-only layout: both special workspaces are hidden, the stage
    /// row gets zero height, the list takes all space, and the stage kind resets to Other.
    /// </summary>
    void HideKindWorkspace()
    {
        HideMediaWorkspace();
        HidePdfWorkspace();
        KindStage.Visibility = Visibility.Collapsed;
        StageImage.Source = null;
        StageRow.Height = new GridLength(0);
        ListRow.Height = new GridLength(1, GridUnitType.Star);
        _stageKind = FileKind.Other;
        _stageSummary = string.Empty;
    }

    /// <summary>
    /// A tree node with an empty path stands for the archive root and clears the folder filter.
    /// ApplyFilter may then still show the root level when the archive has folders.
    /// </summary>
    void OnFolderPicked(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is not TreeNode node) return;
        _folderFilter = node.Path.Length == 0 ? null : node.Path;
        ApplyFilter();
    }

    /// <summary>
    /// The list's container style is left in place while the media view is active and cleared
    /// otherwise. The folder tree is emptied and hidden, and the folder filter is reset.
    /// </summary>
    void HideArchiveWorkspace()
    {
        if (!IsMediaView) EntryList.ClearValue(ItemsControl.ItemContainerStyleProperty);
        SelectionText.Visibility = Visibility.Collapsed;
        FolderTree.ItemsSource = null;
        FolderTree.Visibility = Visibility.Collapsed;
        _folderFilter = null;
    }

    /// <summary>
    /// Toolbar elements carry their action id in Tag. An empty or non-string Tag does nothing.
    /// </summary>
    void OnToolbarClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        if (el.Tag is string intent && intent.Length > 0) RunActionById(intent);
    }

    /// <summary>
    /// Keys are tried in order. PDF keys come first whatever the modifiers. Next come media keys,
    /// only with no modifier; these are told whether a text box has focus. Last is the shortcut
    /// map.
    /// </summary>
    void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var m = System.Windows.Input.Keyboard.Modifiers;
        bool ctrl = (m & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control;
        bool shift = (m & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift;
        bool alt = (m & System.Windows.Input.ModifierKeys.Alt) == System.Windows.Input.ModifierKeys.Alt;

        if (PdfKey(e)) { e.Handled = true; return; }
        if (!ctrl && !shift && !alt && MediaKey(e.Key, Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase)) { e.Handled = true; return; }

        var command = ShortcutMap.CommandFor(ctrl, shift, alt, e.Key.ToString());
        if (command is null) return;

        // Commands the map marks as text-input commands are left alone while a text box or
        // password box has focus. The event is not marked handled, so the key still reaches that
        // control.
        if (ShortcutMap.BelongsToTextInput(command) && (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase || Keyboard.FocusedElement is System.Windows.Controls.PasswordBox))
            return;

        e.Handled = true;
        RunCommand(command);
    }

    /// <summary>
    /// Some ids run directly. Others go through RunActionById, so they work only when the matching
    /// action is currently offered. Unknown ids only show a status message.
    /// </summary>
    void RunCommand(string command)
    {
        switch (command)
        {
            case "file.open":
                OpenByDialog();
                return;
            case "archive.extract":
                DoExtract(intoFolder: true);
                return;
            case "archive.test":
                DoTest();
                return;
            case "view.refresh":
                // Reloads the open archive. It does nothing when no archive is loaded.
                if (_currentArchive.Length > 0) LoadArchive(_currentArchive);
                return;
            case "view.close":
                if (!ConfirmLeavePdf()) return;
                ShowIdle();
                return;
            case "view.search":
                ToggleSearch(SearchRow.Visibility != Visibility.Visible);
                return;
            case "view.preview":
                ShowPreview();
                return;
            case "app.help":
                OpenHelp();
                return;
            // Cancel works by priority. It stops a running job first, else closes the search row,
            // else returns to idle after the PDF leave check.
            case "app.cancel":
                if (_busy && _cancel is not null)
                {
                    _cancel.Cancel();
                    StatusText.Text = "멈추는 중...";
                }
                else if (SearchRow.Visibility == Visibility.Visible)
                {
                    ToggleSearch(show: false);
                }
                else
                {
                    if (!ConfirmLeavePdf()) return;
                    ShowIdle();
                }
                return;
            // Both ids run the same offered action. The edit ids below also map to archive action
            // ids.
            case "archive.new":
            case "archive.create":
                RunActionById("archive.create");
                return;
            case "edit.rename":
                RunActionById("archive.rename");
                return;
            case "edit.delete":
                RunActionById("archive.remove");
                return;
            case "edit.selectAll":
                EntryList.SelectAll();
                return;
            default:
                StatusText.Text = "아직 못 하는 기능입니다: " + command;
                return;
        }
    }

    void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// There are two modes. When a depth is set, there is no search text and an archive is open,
    /// _rows holds the direct children of one folder. Otherwise _rows is a flat copy of _allRows,
    /// filtered by name when search text is present.
    /// </summary>
    void ApplyFilter()
    {
        var filter = SearchBox.Text ?? string.Empty;
        _rows.Clear();

        // 보관 파일을 보는 동안만 DenseRow 로 빡빡하게 쓴다.
        if (_currentArchive.Length > 0 && EntryList.ItemContainerStyle is null)
            if (TryFindResource("DenseRow") is Style dense) EntryList.ItemContainerStyle = dense;

        // A null depth means flat listing. With no folder picked, no search text, and an archive
        // that has folders, the root level (empty depth) is shown instead.
        var depth = _folderFilter;
        if (depth is null && filter.Length == 0 && _currentArchive.Length > 0 && ArchiveHasFolders()) depth = string.Empty;

        if (depth is not null && filter.Length == 0 && _currentArchive.Length > 0)
        {
            // Entry names are normalized into tree paths. When several entries share a normalized
            // path, the first one supplies the row's details.
            var pairs = new List<(string Path, bool IsDirectory)>();
            var byPath = new Dictionary<string, EntryRow>(StringComparer.Ordinal);
            for (int i = 0; i < _allRows.Count; i++)
            {
                var path = ArchiveTree.Normalize(_allRows[i].Name);
                pairs.Add((path, _allRows[i].IsDirectory));
                if (!byPath.ContainsKey(path)) byPath[path] = _allRows[i];
            }

            // The leaf is the last path segment: "a/b/c.txt" shows as "c.txt", and a folder child
            // gets a trailing "/".
            foreach (var (childPath, isDir) in ArchiveTree.DirectChildren(pairs, depth))
            {
                var leaf = childPath.Contains('/') ? childPath[(childPath.LastIndexOf('/') + 1)..] : childPath;

                // A child that has its own archive entry reuses its sizes and date. A folder that
                // exists only as part of deeper paths gets a made-up directory row with "-" in
                // each column.
                if (byPath.TryGetValue(childPath, out var hit))
                    _rows.Add(new EntryRow
                    {
                        Name = hit.Name,
                        Shown = leaf + (isDir ? "/" : string.Empty),
                        IsDirectory = isDir,
                        Location = depth,
                        SizeText = hit.SizeText,
                        PackedText = hit.PackedText,
                        DateText = hit.DateText,
                    });
                else
                    _rows.Add(new EntryRow
                    {
                        Name = childPath + "/",
                        Shown = leaf + "/",
                        IsDirectory = true,
                        Location = depth,
                        SizeText = "-",
                        PackedText = "-",
                        DateText = "-",
                    });
            }

            // At the root the count is the archive's total entries. Inside a folder it is that
            // folder's child count, followed by the folder path.
            SearchCount.Text = depth.Length == 0
                ? _allRows.Count.ToString(CultureInfo.InvariantCulture) + "개"
                : _rows.Count.ToString(CultureInfo.InvariantCulture) + "개 (폴더: " + depth + ")";
            return;
        }

        // In flat mode every row is kept when the search text is empty. Otherwise only names
        // matching ArchiveBrowse.NameContains are kept.
        for (int i = 0; i < _allRows.Count; i++)
        {
            if (filter.Length > 0 && !ArchiveBrowse.NameContains(_allRows[i].Name, filter)) continue;
            _rows.Add(_allRows[i]);
        }

        // With a search the count reads shown over total, e.g. 3 matches of 120 entries gives "3 /
        // 120개".
        if (filter.Length == 0)
            SearchCount.Text = _allRows.Count.ToString(CultureInfo.InvariantCulture) + "개";
        else
            SearchCount.Text = _rows.Count.ToString(CultureInfo.InvariantCulture) + " / " + _allRows.Count.ToString(CultureInfo.InvariantCulture) + "개";
    }

    /// <summary>
    /// Showing focuses the box and selects its text. Hiding clears the text and reapplies the
    /// filter, so the full list comes back.
    /// </summary>
    void ToggleSearch(bool show)
    {
        if (show)
        {
            SearchRow.Visibility = Visibility.Visible;
            SearchBox.Focus();
            SearchBox.SelectAll();
        }
        else
        {
            SearchRow.Visibility = Visibility.Collapsed;
            SearchBox.Text = string.Empty;
            ApplyFilter();
        }
    }

    /// <summary>
    /// The selected index is used as an index into _pendingSources, so the list rows must follow
    /// that order. In PDF view the selection switches the open PDF. In media view it refreshes the
    /// stage. For loose files without an archive it refills the stage.
    /// </summary>
    void OnEntrySelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (IsPdfView)
        {
            var i = EntryList.SelectedIndex;
            if (i >= 0 && i < _pendingSources.Count) SwitchPdfTo(_pendingSources[i]);
            return;
        }

        if (IsMediaView && KindStage.Visibility == Visibility.Visible)
        {
            RefreshMediaStage();
            ShowPreview();
            return;
        }

        if (KindStage.Visibility == Visibility.Visible && _currentArchive.Length == 0)
        {
            var i = EntryList.SelectedIndex;
            if (i >= 0 && i < _pendingSources.Count) FillStage(_pendingSources[i]);
        }

        ShowPreview();
    }

    /// <summary>
    /// Matches ids with an ordinal comparison and runs the first one found. An id missing from
    /// _allActions means the current files do not offer it, and only the status text changes.
    /// </summary>
    void RunActionById(string id)
    {
        for (int i = 0; i < _allActions.Count; i++)
        {
            if (string.Equals(_allActions[i].Id, id, StringComparison.Ordinal))
            {
                RunAction(_allActions[i]);
                return;
            }
        }

        StatusText.Text = "지금 놓인 파일로는 할 수 없습니다";
    }

    /// <summary>
    /// The undo link is hidden on every click, even when the click is then rejected.
    /// </summary>
    void OnActionClick(object sender, RoutedEventArgs e)
    {
        UndoLink.Visibility = Visibility.Collapsed;

        if (sender is not Button button) return;
        if (button.DataContext is not SuggestedAction action) return;
        if (!action.Available)
        {
            StatusText.Text = action.Label + " 은 아직 못 합니다";
            return;
        }

        RunAction(action);
    }

    /// <summary>
    /// In PDF view every action except the page editor first asks ConfirmRunOnSavedFile. Declining
    /// stops the action before the dispatch.
    /// </summary>
    void RunAction(SuggestedAction action)
    {
        if (IsPdfView && action.Id != "pdf.pages")
        {
            if (!ConfirmRunOnSavedFile(action.Label ?? string.Empty)) return;
        }

        switch (action.Id)
        {
            case "extract.here":
                DoExtract(intoFolder: false);
                return;
            case "extract.folder":
                DoExtract(intoFolder: true);
                return;
            case "archive.open":
                if (_currentArchive.Length > 0) LoadArchive(_currentArchive);
                return;
            case "archive.test":
                DoTest();
                return;
            case "archive.create":
                DoCompress();
                return;
            case "file.hash":
                DoHash();
                return;
            case "extract.selected":
                DoExtractSelected();
                return;
            // DoImage takes an operation, a target format, a maximum width and a rotation angle.
            // Zero or null means that option is left out.
            case "image.jpg":
                DoImage("img-convert", "jpg", 0, 0);
                return;
            case "image.png":
                DoImage("img-convert", "png", 0, 0);
                return;
            case "image.webp":
                DoImage("img-convert", "webp", 0, 0);
                return;
            case "image.avif":
                DoImage("img-convert", "avif", 0, 0);
                return;
            case "image.resize":
                // Resize caps the width at 1920. Rotate below turns by 90 degrees.
                DoImage("img-resize", null, 1920, 0);
                return;
            case "image.shrink":
                DoImageShrink();
                return;
            case "image.rotate":
                DoImage("img-rotate", null, 0, 90);
                return;
            case "image.topdf":
                DoImagesToPdf();
                return;
            case "image.toepub":
                DoImagesToEpub();
                return;
            case "image.ocr":
                DoImageOcr();
                return;
            case "pdf.ocr":
                DoPdfOcr();
                return;
            case "pdf.tocbz":
                DoPdfToComic();
                return;
            case "comic.make":
                DoMakeComic();
                return;
            case "comic.topdf":
                DoComicToPdf();
                return;
            case "file.info":
                DoFileInfo();
                return;
            case "doc.topdf":
                DoDocToPdf();
                return;
            case "doc.totxt":
                DoDocToText();
                return;
            case "epub.meta":
                DoEpubMeta();
                return;
            case "epub.cover":
                DoEpubCover();
                return;
            case "epub.replace":
                DoEpubReplace();
                return;
            case "epub.tocbz":
                DoEpubToCbz();
                return;
            case "pdf.toimage":
                DoPdfToImage();
                return;
            case "pdf.images":
                DoPdfImages();
                return;
            case "pdf.shrink":
                DoPdfShrink();
                return;
            case "pdf.pick":
                DoPdfPick();
                return;
            case "pdf.numbers":
                DoPdfNumbers();
                return;
            case "pdf.mark":
                DoPdfMark();
                return;
            case "pdf.pages":
                DoPageEditor();
                return;
            case "pdf.redact":
                DoPdfRedact();
                return;
            case "pdf.rotate":
                DoPdfPageOp("rotate");
                return;
            case "pdf.reverse":
                DoPdfPageOp("reverse");
                return;
            case "pdf.removefirst":
                DoPdfPageOp("removefirst");
                return;
            case "pdf.removelast":
                DoPdfPageOp("removelast");
                return;
            case "pdf.compare":
                DoPdfCompare();
                return;
            case "pdf.merge":
                DoPdfMerge();
                return;
            case "pdf.split":
                DoPdfSplit();
                return;
            case "video.frames":
                DoMediaFrames();
                return;
            case "video.subtitle":
                DoMediaSubtitle();
                return;
            case "file.fixdate":
                DoFixDates();
                return;
            case "file.renameundo":
                DoRenameUndo();
                return;
            case "file.rename":
                DoBulkRename();
                return;
            case "video.encode":
                DoOpenEncodeWindow();
                return;
            case "video.join":
                DoMediaJoin();
                return;
            case "media.detail":
                OpenMediaDetail();
                return;
            case "media.up":
                MoveMediaRows(-1);
                return;
            case "media.down":
                MoveMediaRows(+1);
                return;
            case "video.cut":
                DoMediaCut();
                return;
            case "video.mp4":
                DoMediaConvert(false);
                return;
            case "video.audio":
            // Both ids take the audio path of the media conversion.
            case "audio.convert":
                DoMediaConvert(true);
                return;
            case "pdf.lock":
                DoPdfLock();
                return;
            case "pdf.unlock":
                DoPdfUnlock();
                return;
            case "pdf.clean":
                DoPdfClean();
                return;
            case "pdf.flatten":
                DoPdfFlatten();
                return;
            case "pdf.stamp":
                DoPdfStamp();
                return;
            case "pdf.info":
                DoPdfInfo();
                return;
            case "archive.info":
                DoArchiveInfo();
                return;
            case "archive.tozip":
                DoConvertArchive("zip");
                return;
            case "archive.to7z":
                DoConvertArchive("7z");
                return;
            case "file.duplicates":
                DoFindDuplicates();
                return;
            case "file.trashdupes":
                DoTrashDuplicates();
                return;
            case "archive.add":
                DoArchiveAdd(null);
                return;
            case "archive.remove":
                DoArchiveRemove();
                return;
            case "archive.repair":
                DoRepairArchive();
                return;
            case "archive.editentry":
                DoEditEntry();
                return;
            case "archive.rename":
                DoArchiveRename(null);
                return;
            // Ids with no case here only report that the action is not yet possible.
            default:
                StatusText.Text = action.Label + " 은 아직 못 합니다";
                return;
        }
    }

    /// <summary>
    /// The preset comes from _pendingShrinkId, falling back to "shrink.mail". The method stops only
    /// when neither preset is found.
    /// </summary>
    void DoImageShrink()
    {
        var preset = ImageShrink.ById(_pendingShrinkId) ?? ImageShrink.ById("shrink.mail");
        if (preset is null)
        {
            StatusText.Text = "줄이는 프리셋을 찾지 못했습니다";
            return;
        }

        var options = new Dictionary<string, string>
        {
            ["quality"] = preset.Quality.ToString(CultureInfo.InvariantCulture),
        };
        // Width is added only when the preset sets one. A format of "keep" adds no format key at
        // all. Other formats are wrapped in double quotes, while numbers stay bare.
        if (preset.MaxWidth > 0) options["maxWidth"] = preset.MaxWidth.ToString(CultureInfo.InvariantCulture);
        if (preset.Format != "keep") options["format"] = "\"" + preset.Format + "\"";

        var images = new List<string>();
        long totalBytes = 0;
        for (int i = 0; i < _pendingSources.Count; i++)
        {
            if (FileTypes.KindOf(_pendingSources[i]) != FileKind.Image) continue;
            images.Add(_pendingSources[i]);
            // A file whose size cannot be read still goes into the job but adds nothing to the
            // total, so the estimate can come out low.
            try { totalBytes += new FileInfo(_pendingSources[i]).Length; } catch { }
        }

        if (images.Count == 0)
        {
            StatusText.Text = "먼저 그림을 끌어다 놓으세요";
            return;
        }

        // Output goes to one folder beside the first image, even when the images come from
        // different folders.
        var folder = Path.GetDirectoryName(images[0]);
        if (string.IsNullOrEmpty(folder))
        {
            StatusText.Text = "결과를 둘 곳을 찾지 못했습니다";
            return;
        }

        var outFolder = Path.Combine(folder, "럭스집_줄인용량");
        var guessBytes = ImageShrink.GuessBytes(totalBytes, preset);
        // The estimate is shown only when GuessBytes returns more than zero.
        var guessText = guessBytes > 0
            ? " (어림 " + ByteFormat.Human(totalBytes) + " → " + ByteFormat.Human(guessBytes) + ")"
            : string.Empty;
        QueueImage("img-convert", images, outFolder, options,
            "용량 줄이기(" + preset.Label + "): " + images.Count.ToString(CultureInfo.InvariantCulture) + "장" + guessText);
    }

    void DoImage(string op, string? format, int maxWidth, int degrees)
    {
        var images = new List<string>();
        for (int i = 0; i < _pendingSources.Count; i++)
        {
            if (FileTypes.KindOf(_pendingSources[i]) == FileKind.Image) images.Add(_pendingSources[i]);
        }

        if (images.Count == 0)
        {
            StatusText.Text = "먼저 그림을 끌어다 놓으세요";
            return;
        }

        var folder = Path.GetDirectoryName(images[0]);
        if (string.IsNullOrEmpty(folder))
        {
            StatusText.Text = "결과를 둘 곳을 찾지 못했습니다";
            return;
        }

        // The folder suffix follows the operation: resize and rotate have fixed names, and
        // conversion uses the format name, e.g. "png" gives "png그림".
        var suffix = op == "img-resize" ? "줄인그림"
            : op == "img-rotate" ? "돌린그림"
            : (format ?? "바꾼") + "그림";
        var outFolder = Path.Combine(folder, "럭스집_" + suffix);

        var options = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(format)) options["format"] = "\"" + format + "\"";
        if (maxWidth > 0) options["maxWidth"] = maxWidth.ToString(CultureInfo.InvariantCulture);
        if (degrees != 0) options["degrees"] = degrees.ToString(CultureInfo.InvariantCulture);

        QueueImage(op, images, outFolder, options,
            "그림 손질: " + images.Count.ToString(CultureInfo.InvariantCulture) + "장 → " + Path.GetFileName(outFolder));
    }

    /// <summary>
    /// Runs on the calling thread without a queue. The suggested name comes from the first image,
    /// and the book title comes from the chosen file name. Cancelling the save dialog stops the
    /// method.
    /// </summary>
    void DoImagesToEpub()
    {
        var images = new List<string>();
        for (int i = 0; i < _pendingSources.Count; i++)
        {
            if (FileTypes.KindOf(_pendingSources[i]) == FileKind.Image) images.Add(_pendingSources[i]);
        }

        if (images.Count == 0)
        {
            StatusText.Text = "먼저 그림을 끌어다 놓으세요";
            return;
        }

        var suggested = Path.Combine(Path.GetDirectoryName(images[0]) ?? ".", Path.GetFileNameWithoutExtension(images[0]) + ".epub");
        var target = AskSavePath("전자책으로 저장", "전자책|*.epub", suggested);
        if (target is null) return;

        var made = DradeRa.Core.Ops.EpubMaker.Make(images, target, Path.GetFileNameWithoutExtension(target), null);
        if (!made.Ok)
        {
            // An empty error string is replaced by a generic reason.
            StatusText.Text = "전자책을 만들지 못했습니다 - " + (made.Error.Length == 0 ? "까닭을 모르겠습니다" : made.Error);
            return;
        }

        var message = "전자책으로 묶었습니다: " + Path.GetFileName(target) + " · " + made.PageCount.ToString(CultureInfo.InvariantCulture) + "쪽";
        // The count of pages whose size had to be guessed is added only when it is above zero.
        if (made.GuessedSizes > 0)
            message += " · 크기를 못 읽어 어림잡은 쪽 " + made.GuessedSizes.ToString(CultureInfo.InvariantCulture) + "장";
        StatusText.Text = message;
    }

    /// <summary>
    /// Asks for a language, then a save path, and stops if either is cancelled. Unlike the other
    /// image jobs, the queued target is a single text file rather than a folder.
    /// </summary>
    void DoImageOcr()
    {
        var images = new List<string>();
        for (int i = 0; i < _pendingSources.Count; i++)
        {
            if (FileTypes.KindOf(_pendingSources[i]) == FileKind.Image) images.Add(_pendingSources[i]);
        }

        if (images.Count == 0)
        {
            StatusText.Text = "먼저 그림을 끌어다 놓으세요";
            return;
        }

        var language = AskOcrLanguage();
        if (language is null) return;

        var suggested = Path.Combine(Path.GetDirectoryName(images[0]) ?? ".", Path.GetFileNameWithoutExtension(images[0]) + "_글자.txt");
        var target = AskSavePath("읽은 글로 저장", "글자 파일|*.txt", suggested);
        if (target is null) return;

        QueueImage("img-ocr", images, target, OcrOptions(language, false),
            "글자 읽기: " + images.Count.ToString(CultureInfo.InvariantCulture) + "장");
    }
}
