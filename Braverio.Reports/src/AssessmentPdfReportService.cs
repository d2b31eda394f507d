/*
 * Builds a Russian-language PDF valuation report for one assessment with MigraDoc and saves it to
 * a given path. Generate lays out the content top to bottom in a single section. It starts with a
 * cover and object details, then adds the optional land and building sections. Market statistics,
 * the result card, chosen comparables and warnings appear only when a saved result exists, and
 * approval details and photos appear only when a workflow case is passed. Private helpers each
 * append one styled block (heading, caption/value table, paragraph, warning box, data table) to
 * that section and share the static palette and ru-RU culture. Rendering and saving happen only
 * after all blocks are appended.
 */
using System.Globalization;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using Braverio.Core;

namespace Braverio.Reports;

public sealed class AssessmentPdfReportService
{
    /// <summary>
    /// All money, area, radius, distance and score text is formatted with this culture, so decimals
    /// use a comma; only Coordinates uses the invariant culture instead.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Palette as RGB. Navy is the default text color and also the header shading in AddTable, and
    /// Pale is both the card background and the stripe color for alternate table rows.
    /// </summary>
    private static readonly Color Navy = new Color(18, 39, 68);
    private static readonly Color Blue = new Color(40, 119, 231);
    private static readonly Color Muted = new Color(83, 105, 133);
    private static readonly Color Pale = new Color(239, 245, 252);
    private static readonly Color Green = new Color(30, 142, 73);
    private static readonly Color WarningBackground = new Color(255, 246, 226);

    /// <summary>
    /// Runs once before the class is first used, so the image source exists before AddPhotos calls
    /// ImageSource.FromFile; ??= leaves any implementation already set elsewhere untouched.
    /// </summary>
    static AssessmentPdfReportService()
    {
        // Photos are read through ImageSharp; the image source is set once for the process.
        ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
    }

    public string Generate(Assessment assessment, ValuationResultSnapshot? result,
        string preparedBy, string outputPath)
    {
        // Same report without the approval and photo sections, because a null workflow skips them.
        return Generate(assessment, result, null, preparedBy, outputPath);
    }

    public string Generate(Assessment assessment, ValuationResultSnapshot? result,
        ValuationCase? workflow, string preparedBy, string outputPath)
    {
        if (assessment is null) { throw new ArgumentNullException(nameof(assessment)); }
        if (string.IsNullOrWhiteSpace(outputPath)) { throw new ArgumentException("Не указан путь отчёта.", nameof(outputPath)); }
        // For a bare file name the directory is empty, nothing is created, and the file lands in
        // the current directory.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory)) { Directory.CreateDirectory(directory); }

        var document = CreateDocument(assessment);
        // CreateDocument adds exactly one section, so every block below is appended to it in call
        // order, and that order is the page order.
        var section = document.LastSection!;
        AddCover(section, assessment, result, preparedBy);
        section.AddPageBreak();
        // Section numbers are literal strings, so when an optional section is skipped the later
        // headings keep their numbers.
        AddHeading(section, "1. Объект оценки", 1);
        AddPairs(section,
            ("Номер оценки", assessment.Number), ("Дата оценки", assessment.ValuationDate.ToString("dd.MM.yyyy")),
            ("Тип недвижимости", assessment.PropertyType), ("Адрес", assessment.Address),
            ("Кадастровый номер", assessment.CadastralNumber), ("Общая площадь", Area(assessment.TotalArea, "м²")),
            ("Назначение", assessment.Purpose), ("Право собственности", assessment.Ownership),
            ("Обременения", assessment.Encumbrances), ("Координаты", Coordinates(assessment)));
        // Characteristics with blank values are dropped. Each remaining one gets its own one-row
        // caption table, and keys without a known caption are printed as they stand.
        foreach (var value in assessment.Characteristics.Where(item => !string.IsNullOrWhiteSpace(item.Value)))
        {
            AddPairs(section, (CharacteristicCaption(value.Key), value.Value));
        }
        AddParagraph(section, "Описание", assessment.Description);
        AddParagraph(section, "Комментарий оценщика", assessment.AppraiserComment);

        // Land details appear only when the area has a value or the category is non-blank; other
        // land fields alone do not bring in the section.
        if (assessment.Land is not null && (assessment.Land.AreaSotka.HasValue || !string.IsNullOrWhiteSpace(assessment.Land.Category)))
        {
            AddHeading(section, "2. Земельный участок и коммуникации", 1);
            AddPairs(section,
                ("Площадь участка", Area(assessment.Land.AreaSotka, "сот.")), ("Категория земли", assessment.Land.Category),
                ("ВРИ", assessment.Land.PermittedUse), ("Подъездная дорога", assessment.Land.AccessRoad),
                ("Газ", Tri(assessment.Land.Gas)), ("Электричество", Tri(assessment.Land.Electricity)),
                ("Вода", Tri(assessment.Land.Water)), ("Канализация", Tri(assessment.Land.Sewerage)));
        }

        if (assessment.Buildings.Count > 0)
        {
            AddHeading(section, "3. Строения", 1);
            // Seven headers match seven widths totalling 15.2 cm; unknown floors or year (null)
            // become a dash inside AddTable.
            AddTable(section, ["Наименование", "Назначение", "Площадь", "Этажей", "Год", "Материал", "Состояние"],
                assessment.Buildings.Select(item => new[] {
                    item.Name, item.Purpose, Area(item.Area, "м²"), item.Floors?.ToString(),
                    item.ConstructionYear?.ToString(), item.WallMaterial, item.Condition }),
                [3.2, 2.8, 1.7, 1.2, 1.3, 2.5, 2.5]);
        }

        AddHeading(section, "4. Автоматический поиск и рыночная статистика", 1);
        // Without a saved result, sections 5 to 8 are omitted entirely and only this warning
        // stands under heading 4.
        if (result is null)
        {
            AddWarning(section, "Для этой оценки ещё нет сохранённого автоматического расчёта. Сначала выполните действие «Оценить».");
        }
        else
        {
            AddPairs(section,
                ("Дата поиска", result.CreatedAt.ToString("dd.MM.yyyy HH:mm")), ("Параметры", result.SearchParametersSummary),
                ("Получено Авито", result.AvitoCount.ToString()), ("Получено ЦИАН", result.CianCount.ToString()),
                ("Уникальных объявлений", result.UniqueCount.ToString()), ("Рекомендованных аналогов", result.RecommendedCount.ToString()),
                ("Радиус", result.SelectedRadiusKm.ToString("0.#", Ru) + " км"), ("Рыночная выборка", result.MarketCount.ToString()),
                ("Медиана цены", Money(result.MedianPrice)), ("Медиана цены за м²", Money(result.MedianPricePerSquareMeter)),
                ("25-й процентиль", Money(result.Percentile25)), ("75-й процентиль", Money(result.Percentile75)));

            AddHeading(section, "5. Предварительная рыночная стоимость", 1);
            // Zero or negative market value means no estimate; the cover applies the same test, so
            // both show either a value or a placeholder.
            if (result.MarketValue > 0) {
                AddResultCard(section, result);
            }
            else {
                AddWarning(section, "Недостаточно сопоставимых рыночных предложений. Точная стоимость не сформирована.");
            }

            // Only included comparables are listed, highest similarity first. The same list feeds
            // the table numbering and the explanation loop, so "Аналог 2" below is row 2 of the
            // table.
            var chosen = result.Comparables.Where(item => item.Included)
                .OrderByDescending(item => item.SimilarityScore).ToList();
            AddHeading(section, "6. Выбранные аналоги", 1);
            if (chosen.Count == 0 ) {
                AddWarning(section, "Выбранные аналоги отсутствуют.");
            }
            else {
                AddTable(section,
                    ["№", "Источник", "Адрес", "Площадь", "Цена", "Расст.", "Сходство", "Корр."],
                    chosen.Select((item, index) => new[] {
                        (index + 1).ToString(), item.Source, item.Address, Area(item.Area, "м²"), Money(item.Price),
                        item.DistanceKm.ToString("0.0", Ru) + " км", item.SimilarityScore.ToString("0", Ru) + "/100",
                        item.TotalAdjustmentPercent.ToString("+0.0;-0.0;0", Ru) + "%" }),
                    [.6, 1.6, 4.5, 1.5, 2, 1.4, 1.5, 1.4]);
            }

            AddHeading(section, "7. Объяснение похожести и корректировок", 1);
            // Counter for the explanation headings; it is incremented inside the interpolated
            // string, so the first heading reads 1.
            int n = 1;
            foreach (var comparable in chosen)
            {
                AddHeading(section, $"Аналог {n++} · {comparable.Source} · {comparable.SimilarityScore.ToString("0", Ru)}/100", 2);
                AddParagraph(section, null, comparable.Explanation);
                if (comparable.Breakdown is not null)
                {
                    AddParagraph(section, "Факторы", $"География {comparable.Breakdown.Geography:0}; площадь {comparable.Breakdown.Area:0}; участок {comparable.Breakdown.LandArea:0}; тип {comparable.Breakdown.PropertyType:0}; коммуникации {comparable.Breakdown.Utilities:0}; состояние {comparable.Breakdown.Condition:0}.");
                }
                // A blank adjustments summary is replaced by fixed text rather than skipped, so
                // each comparable always has an adjustments block.
                AddParagraph(section, "Корректировки", string.IsNullOrWhiteSpace(comparable.AdjustmentsSummary) ? "Корректировки не применены." : comparable.AdjustmentsSummary);
                if (!string.IsNullOrWhiteSpace(comparable.Url)) { AddParagraph(section, "Оригинал", comparable.Url); }
            }

            // The warnings heading is added only when there is at least one warning; each warning
            // gets its own shaded box.
            if (result.Warnings.Count > 0)
            {
                AddHeading(section, "8. Предупреждения и ограничения", 1);
                foreach (var warning in result.Warnings) { AddWarning(section, warning); }
            }
        }

        if (workflow is not null)
        {
            AddHeading(section, "9. Согласование и комплект документов", 1);
            AddPairs(section,
                ("Заявка", workflow.Number), ("Источник", workflow.Source), ("Заказчик", workflow.CustomerName),
                ("Статус", WorkflowLabels.Russian(workflow.Status)), ("Редакция", workflow.RevisionNumber.ToString()),
                ("Срок", workflow.DueDate?.ToString("dd.MM.yyyy")), ("Документов и фотографий", workflow.Documents.Count.ToString()),
                ("Электронная подпись", workflow.IsSigned
                    ? $"Подписано {workflow.SignedAt?.ToString("dd.MM.yyyy HH:mm")} · сертификат {Mask(workflow.SignatureThumbprint)}"
                    : "Не подписано"));
            AddParagraph(section, "Комментарий руководителя", workflow.ReviewComment);
            if (workflow.Documents.Count > 0)
            {
                AddTable(section, ["Категория", "Файл", "Дата"],
                    workflow.Documents.Select(item => new[] { item.Kind.ToString(), item.FileName, item.AddedAt.ToString("dd.MM.yyyy HH:mm") }),
                    [3, 8, 3]);
            }
            // Documents whose stored file no longer exists are dropped silently here. Files that
            // exist but fail to load become a placeholder inside AddPhotos.
            AddPhotos(section, workflow.Documents.Where(item => item.IsPhoto && File.Exists(item.StoredPath)).ToList());
        }

        AddHeading(section, "Методика", 1);
        AddParagraph(section, null,
            "Отчёт сформирован Компас оценка сравнительным подходом. Объявления Авито и ЦИАН нормализованы в единую модель, дубли объединены, несопоставимые объекты исключены фильтром. Итог основан на медиане скорректированной удельной стоимости выбранных аналогов.");
        AddParagraph(section, null, "Результат является автоматизированным предварительным расчётом и требует профессиональной проверки оценщиком перед официальным использованием.");

        // The constructor flag requests Unicode text encoding, which the Cyrillic content needs.
        // RenderDocument must run before PdfDocument is used, because the PDF object is produced
        // by rendering.
        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        // The PDF metadata is set from the MigraDoc document after rendering; the author is the
        // caller's name, with the default used only when preparedBy is null (a blank name is kept
        // as is here, unlike on the cover).
        renderer.PdfDocument.Info.Title = document.Info.Title;
        renderer.PdfDocument.Info.Author = preparedBy ?? "Компас оценка";
        renderer.PdfDocument.Save(outputPath);
        return outputPath;
    }

    /// <summary>
    /// Sets up the document info, the base text style for every paragraph, A4 page geometry and a
    /// page footer, and returns a document with one empty section.
    /// </summary>
    private static Document CreateDocument(Assessment assessment)
    {
        var document = new Document
        {
            Info = { Title = "Отчёт об оценке · " + (assessment.Number ?? assessment.Address ?? "Компас оценка"),
                Subject = "Автоматизированная оценка недвижимости", Author = "Компас оценка" }
        };
        var normal = document.Styles["Normal"]!;
        // The font is chosen by operating system at run time, so the PDF's appearance depends on
        // the machine that generates it and on that font being installed.
        normal.Font.Name = OperatingSystem.IsWindows() ? "Segoe UI" : "DejaVu Sans";
        normal.Font.Size = 9.5;
        normal.Font.Color = Navy;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);

        var section = document.AddSection();
        // A4 is 21 cm wide; minus 1.6 cm on each side leaves 17.8 cm, which is why the full-width
        // tables in this class use 17.4 cm.
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.8);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.8);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.6);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.6);
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Font.Size = 8;
        footer.Format.Font.Color = Muted;
        // Page and page-count fields are filled in by the renderer, producing text like "Страница
        // 3 из 12" on every page.
        footer.AddText("Компас оценка · отчёт об оценке    Страница ");
        footer.AddPageField();
        footer.AddText(" из ");
        footer.AddNumPagesField();
        return document;
    }

    /// <summary>
    /// Fills the first page: title block, property type and address (with fallbacks for blanks), a
    /// shaded value card, then a caption table with number, date, author and generation time.
    /// </summary>
    private static void AddCover(Section section, Assessment assessment, ValuationResultSnapshot? result, string preparedBy)
    {
        var title = section.AddParagraph();
        title.Format.SpaceBefore = Unit.FromCentimeter(1.2);
        title.Format.SpaceAfter = Unit.FromCentimeter(.7);
        title.AddFormattedText("Компас оценка", TextFormat.Bold).Font.Size = 30;
        title.Format.Font.Color = Navy;
        var subtitle = section.AddParagraph("АВТОМАТИЗИРОВАННАЯ ОЦЕНКА НЕДВИЖИМОСТИ");
        subtitle.Format.Font.Size = 10; subtitle.Format.Font.Bold = true; subtitle.Format.Font.Color = Blue;
        subtitle.Format.SpaceAfter = Unit.FromCentimeter(2.1);
        var caption = section.AddParagraph("ОТЧЁТ ОБ ОЦЕНКЕ");
        caption.Format.Font.Size = 25; caption.Format.Font.Bold = true; caption.Format.Font.Color = Navy;
        var objectType = section.AddParagraph(string.IsNullOrWhiteSpace(assessment.PropertyType) ? "Объект недвижимости" : assessment.PropertyType);
        objectType.Format.Font.Size = 17; objectType.Format.Font.Bold = true; objectType.Format.Font.Color = Blue;
        var address = section.AddParagraph(string.IsNullOrWhiteSpace(assessment.Address) ? "Адрес не указан" : assessment.Address);
        address.Format.Font.Size = 13; address.Format.SpaceAfter = Unit.FromCentimeter(1.2);

        var table = section.AddTable();
        table.AddColumn(Unit.FromCentimeter(17.4));
        var row = table.AddRow();
        row.Shading.Color = Pale;
        row.Cells[0].Format.LeftIndent = Unit.FromCentimeter(.4);
        var value = row.Cells[0].AddParagraph("Рыночная стоимость");
        value.Format.Font.Bold = true; value.Format.Font.Color = Muted;
        // The headline value, its color and the range line all use the same positive-value test,
        // so a missing or zero result shows a muted placeholder with no range.
        var money = row.Cells[0].AddParagraph(result is not null && result.MarketValue > 0 ? Money(result.MarketValue) : "Расчёт ещё не выполнен");
        money.Format.Font.Size = 25; money.Format.Font.Bold = true; money.Format.Font.Color = result is not null && result.MarketValue > 0 ? Green : Muted;
        if (result is not null && result.MarketValue > 0)
        {
            var range = row.Cells[0].AddParagraph("Диапазон " + Money(result.LowerBound) + " – " + Money(result.UpperBound) + " · уверенность " + result.ConfidenceScore + "%");
            range.Format.Font.Size = 11;
        }
        // Cell spacing is set after the paragraphs are added, but it is a cell-level format, so it
        // still applies to all of them.
        row.Cells[0].Format.SpaceBefore = Unit.FromCentimeter(.35);
        row.Cells[0].Format.SpaceAfter = Unit.FromCentimeter(.35);

        section.AddParagraph().Format.SpaceAfter = Unit.FromCentimeter(.5);
        AddPairs(section,
            ("Номер оценки", assessment.Number), ("Дата оценки", assessment.ValuationDate.ToString("dd.MM.yyyy")),
            ("Подготовил", string.IsNullOrWhiteSpace(preparedBy) ? "Пользователь Компас оценка" : preparedBy),
            ("Сформировано", DateTime.Now.ToString("dd.MM.yyyy HH:mm")));
    }

    /// <summary>
    /// Level 1 gives large navy headings; any other level gives smaller blue ones. KeepWithNext
    /// stops a heading from being left alone at a page bottom.
    /// </summary>
    private static void AddHeading(Section section, string text, int level)
    {
        var paragraph = section.AddParagraph(text);
        paragraph.Format.Font.Bold = true;
        paragraph.Format.Font.Color = level == 1 ? Navy : Blue;
        paragraph.Format.Font.Size = level == 1 ? 16 : 12;
        paragraph.Format.SpaceBefore = Unit.FromCentimeter(level == 1 ? .65 : .35);
        paragraph.Format.SpaceAfter = Unit.FromCentimeter(.25);
        paragraph.Format.KeepWithNext = true;
    }

    /// <summary>
    /// Renders label/value pairs as a two-column table whose widths add to 17.4 cm. A blank or null
    /// value is shown as a dash, so rows are never empty.
    /// </summary>
    private static void AddPairs(Section section, params (string Caption, string Value)[] values)
    {
        var table = section.AddTable();
        table.Borders.Bottom.Color = new Color(201, 215, 232);
        table.Borders.Bottom.Width = Unit.FromPoint(.4);
        table.AddColumn(Unit.FromCentimeter(5.3)); table.AddColumn(Unit.FromCentimeter(12.1));
        foreach (var pair in values)
        {
            var row = table.AddRow();
            row.TopPadding = Unit.FromPoint(3); row.BottomPadding = Unit.FromPoint(3);
            row.Cells[0].AddParagraph(pair.Caption).Format.Font.Bold = true;
            row.Cells[0].Format.Font.Color = Muted;
            row.Cells[1].AddParagraph(string.IsNullOrWhiteSpace(pair.Value) ? "—" : pair.Value);
        }
    }

    /// <summary>
    /// When the value is blank nothing is written, not even the caption, so optional text blocks
    /// disappear cleanly.
    /// </summary>
    private static void AddParagraph(Section section, string? caption, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) { return; }
        if (!string.IsNullOrWhiteSpace(caption))
        {
            var captionParagraph = section.AddParagraph(caption);
            captionParagraph.Format.Font.Bold = true;
            captionParagraph.Format.Font.Color = Muted;
            captionParagraph.Format.SpaceBefore = Unit.FromCentimeter(.25);
            captionParagraph.Format.KeepWithNext = true;
        }
        section.AddParagraph(value).Format.SpaceAfter = Unit.FromCentimeter(.2);
    }

    /// <summary>
    /// A one-cell, full-width shaded table, used so the background spans the text width; the text
    /// is prefixed with a warning symbol.
    /// </summary>
    private static void AddWarning(Section section, string value)
    {
        var table = section.AddTable();
        table.AddColumn(Unit.FromCentimeter(17.4));
        var row = table.AddRow();
        row.Shading.Color = WarningBackground;
        row.TopPadding = Unit.FromPoint(6); row.BottomPadding = Unit.FromPoint(6);
        row.Cells[0].Format.LeftIndent = Unit.FromPoint(6);
        row.Cells[0].AddParagraph("⚠ " + value);
    }

    /// <summary>
    /// Inside Generate this is reached only when MarketValue is positive; a zero price per m² still
    /// prints as a dash through Money.
    /// </summary>
    private static void AddResultCard(Section section, ValuationResultSnapshot result)
    {
        var table = section.AddTable();
        table.AddColumn(Unit.FromCentimeter(17.4));
        var row = table.AddRow();
        row.Shading.Color = Pale;
        row.TopPadding = Unit.FromPoint(10); row.BottomPadding = Unit.FromPoint(10);
        var money = row.Cells[0].AddParagraph(Money(result.MarketValue));
        money.Format.Font.Size = 22; money.Format.Font.Bold = true; money.Format.Font.Color = Green;
        row.Cells[0].AddParagraph("Диапазон: " + Money(result.LowerBound) + " – " + Money(result.UpperBound));
        row.Cells[0].AddParagraph(Money(result.PricePerSquareMeter) + " за м² · уверенность " + result.ConfidenceScore + "%");
    }

    /// <summary>
    /// Column count comes from widths. Header cells are indexed by headers, so there must be no
    /// more headers than widths, while data rows shorter than the widths are padded with dashes and
    /// extra values are ignored.
    /// </summary>
    private static void AddTable(Section section, string[] headers, IEnumerable<string[]> values, double[] widths)
    {
        var table = section.AddTable();
        table.Borders.Color = new Color(201, 215, 232);
        table.Borders.Width = Unit.FromPoint(.35);
        foreach (var width in widths) { table.AddColumn(Unit.FromCentimeter(width)); }
        var header = table.AddRow();
        // A heading-format row is repeated at the top of each page when the table breaks across
        // pages.
        header.HeadingFormat = true;
        header.Shading.Color = Navy;
        header.Format.Font.Color = Colors.White;
        header.Format.Font.Bold = true;
        for (int i = 0; i < headers.Length; i++) { header.Cells[i].AddParagraph(headers[i]); }
        // The first data row is unshaded, the second pale, and so on.
        bool stripe = false;
        foreach (var value in values)
        {
            var row = table.AddRow();
            if (stripe) { row.Shading.Color = Pale; }
            for (int i = 0; i < widths.Length; i++) { row.Cells[i].AddParagraph(i < value.Length && !string.IsNullOrWhiteSpace(value[i]) ? value[i] : "—"); }
            stripe = !stripe;
        }
    }

    /// <summary>
    /// Lays out photos two per row in 8.5 cm columns; five photos give three rows with the last
    /// row's right cell empty. The 7.7 cm image width with a locked aspect ratio keeps each image
    /// inside its column.
    /// </summary>
    private static void AddPhotos(Section section, IList<CaseDocument> photos)
    {
        if (photos.Count == 0) { return; }
        AddHeading(section, "10. Фотографии объекта и осмотра", 1);
        var table = section.AddTable();
        table.AddColumn(Unit.FromCentimeter(8.5));
        table.AddColumn(Unit.FromCentimeter(8.5));
        for (int i = 0; i < photos.Count; i += 2)
        {
            var row = table.AddRow();
            for (int j = 0; j < 2 && i + j < photos.Count; j++)
            {
                var photo = photos[i + j];
                try
                {
                    var image = row.Cells[j].AddImage(ImageSource.FromFile(photo.StoredPath));
                    image.LockAspectRatio = true;
                    image.Width = Unit.FromCentimeter(7.7);
                }
                catch { row.Cells[j].AddParagraph("Изображение недоступно"); }
                row.Cells[j].AddParagraph(photo.FileName).Format.Font.Bold = true;
            }
        }
    }

    /// <summary>
    /// Zero and negative amounts become a dash. Positive amounts have no decimals and are grouped
    /// with the ru-RU separator, so 12500000 prints as 12 500 000 followed by the ruble sign.
    /// </summary>
    private static string Money(long value) => value > 0 ? value.ToString("N0", Ru) + " ₽" : "—";

    /// <summary>
    /// Shows only the last eight characters after an ellipsis, so a 40-character thumbprint becomes
    /// "…" plus its final 8; values of eight characters or fewer are shown whole.
    /// </summary>
    private static string Mask(string? value)
        => string.IsNullOrWhiteSpace(value) ? "—" : (value!.Length > 8 ? "…" + value[^8..] : value);

    /// <summary>
    /// Nullable and plain overloads share one rule: non-positive or null gives a dash, otherwise up
    /// to two decimals, so 54.256 gives "54,26 м²" and 60 gives "60 м²".
    /// </summary>
    private static string Area(double? value, string unit) => value is > 0 ? value.Value.ToString("0.##", Ru) + " " + unit : "—";
    private static string Area(double value, string unit) => value > 0 ? value.ToString("0.##", Ru) + " " + unit : "—";
    /// <summary>
    /// Both coordinates must be present; six decimals in invariant culture keep a dot separator, so
    /// 55.7558 prints as 55.755800.
    /// </summary>
    private static string Coordinates(Assessment value) => value.Latitude is null || value.Longitude is null
        ? "Не указаны" : value.Latitude.Value.ToString("0.000000", CultureInfo.InvariantCulture) + ", " + value.Longitude.Value.ToString("0.000000", CultureInfo.InvariantCulture);
    /// <summary>
    /// Any value other than Yes or No, including an unset one, is printed as unknown.
    /// </summary>
    private static string Tri(TriState value) => value == TriState.Yes ? "Да" : value == TriState.No ? "Нет" : "Неизвестно";

    /// <summary>
    /// Maps characteristic keys to Russian captions, ignoring key case. A key not in the table is
    /// returned unchanged, so new keys still print, just untranslated.
    /// </summary>
    private static string CharacteristicCaption(string key)
        => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Rooms"] = "Комнат", ["LivingArea"] = "Жилая площадь", ["KitchenArea"] = "Площадь кухни",
            ["Floor"] = "Этаж", ["FloorsTotal"] = "Этажность", ["BuildingYear"] = "Год постройки",
            ["BuildingMaterial"] = "Материал / тип дома", ["Condition"] = "Состояние", ["Balcony"] = "Балкон / лоджия",
            ["Lift"] = "Лифт", ["Parking"] = "Парковка", ["Garage"] = "Гараж", ["Bathhouse"] = "Баня",
            ["Pool"] = "Бассейн", ["GuestHouse"] = "Гостевой дом", ["Security"] = "Охрана", ["Checkpoint"] = "КПП",
            ["PowerKw"] = "Мощность, кВт", ["CommercialSubtype"] = "Подтип коммерческой недвижимости"
        }.TryGetValue(key, out var result) ? result : key;
}
