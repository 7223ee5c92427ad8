/*
 * Lets a caller mark a PowerPoint picture with an id and later swap its image in place.
 * TagSelectedShape writes the id as a tag on the first selected shape in the active window;
 * ReplaceTagged later walks every slide of the active presentation for that tag and puts a new
 * picture in the same box. Both attach through ExcelCom.GetActive, report most failures as
 * anonymous objects with ok false and an error, and pass each COM object they obtain to
 * ExcelCom.Release.
 */
using System;
using System.IO;

namespace ElnoFen.Helper
{
    public static class PptCom
    {
        // Shapes are identified by a tag holding the caller's id; every operation finds its shape
        // by walking the slides and reading this tag.
        private const string TagName = "ELNOFEN";

        /// <summary>Stamps the shape returned by a pictures.insert call with its id.</summary>
        public static object TagSelectedShape(string id)
        {
            // ReplaceTagged also rejects an empty id, so a tag with an empty value could never be
            // matched later.
            if (string.IsNullOrEmpty(id)) return new { ok = false, error = "Missing id." };

            dynamic app = ExcelCom.GetActive("PowerPoint.Application");
            if (app == null)
                return new { ok = false, error = "PowerPoint isn't running." };

            dynamic window = null;
            dynamic sel = null;
            dynamic shapeRange = null;
            dynamic shape = null;
            dynamic tags = null;
            try
            {
                window = app.ActiveWindow;
                sel = window.Selection;
                shapeRange = sel.ShapeRange;
                // ShapeRange is 1-based and only its first shape is tagged; with nothing selected
                // this chain throws and the catch returns the error.
                shape = shapeRange[1];
                tags = shape.Tags;
                tags.Add(TagName, id);
                return new { ok = true };
            }
            catch (Exception ex) { return new { ok = false, error = "Couldn't tag the inserted shape: " + ex.Message }; }
            finally
            {
                // Releases run in reverse order of acquisition; each variable starts null so this
                // works for whichever objects were reached before a failure.
                ExcelCom.Release(tags);
                ExcelCom.Release(shape);
                ExcelCom.Release(shapeRange);
                ExcelCom.Release(sel);
                ExcelCom.Release(window);
                ExcelCom.Release(app);
            }
        }

        /// <summary>
        /// Replaces the image carrying the given id, anywhere in the deck, using a supplied
        /// base64 PNG. The replacement takes the old shape's position and size and carries
        /// the same id tag; the old shape is deleted afterwards.
        /// </summary>
        public static object ReplaceTagged(string id, string imageBase64)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(imageBase64))
                return new { ok = false, error = "Missing id or image." };

            dynamic app = ExcelCom.GetActive("PowerPoint.Application");
            if (app == null)
                return new { ok = false, error = "PowerPoint isn't running." };

            // The "N" Guid format gives 32 hex digits without hyphens, so each call writes its own
            // file inside a shared ElnoFen folder.
            string temp = Path.Combine(Path.GetTempPath(), "ElnoFen", Guid.NewGuid().ToString("N") + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(temp));

            dynamic presentation = null;
            try
            {
                // Invalid base64 throws here, before any COM object other than app is held; the
                // catch reports it and the finally releases app.
                File.WriteAllBytes(temp, System.Convert.FromBase64String(imageBase64));
                presentation = app.ActivePresentation;
                dynamic slides = presentation.Slides;
                // Counts are read once; the deletion below cannot shift later indices because the
                // method returns right after it. Slides and Shapes are indexed from 1.
                for (int slideCount = (int)slides.Count, s = 1; s <= slideCount; s++)
                {
                    dynamic slide = slides[s];
                    dynamic shapes = slide.Shapes;
                    for (int shapeCount = (int)shapes.Count, i = 1; i <= shapeCount; i++)
                    {
                        dynamic shape = shapes[i];
                        string tagValue = null;
                        dynamic tags = null;
                        try
                        {
                            tags = shape.Tags;
                            tagValue = System.Convert.ToString(tags[TagName]);
                        }
                        catch { }
                        // A failed tag read leaves tagValue null, which never equals the non-empty
                        // id, so such shapes are simply skipped.
                        if (tagValue != id)
                        {
                            ExcelCom.Release(tags);
                            ExcelCom.Release(shape);
                            continue;
                        }

                        // Passing the old width and height scales the PNG to the old box instead
                        // of its own pixel size.
                        float left = (float)shape.Left;
                        float top = (float)shape.Top;
                        float width = (float)shape.Width;
                        float height = (float)shape.Height;
                        dynamic fresh = null, freshTags = null;
                        try
                        {
                            // 0 and -1 are MsoTriState false and true for LinkToFile and
                            // SaveWithDocument, so the picture is embedded and the temp file can
                            // be deleted afterwards. Adding before deleting means a failed
                            // AddPicture leaves the old shape intact.
                            fresh = shapes.AddPicture(temp, 0, -1, left, top, width, height);
                            freshTags = fresh.Tags;
                            freshTags.Add(TagName, id);
                            shape.Delete();
                            // Only the first match in slide order is replaced.
                            return new { ok = true, found = true };
                        }
                        finally
                        {
                            // This also runs on the return path, releasing slides, slide and
                            // shapes that the code after the loops never reaches.
                            ExcelCom.Release(freshTags);
                            ExcelCom.Release(fresh);
                            ExcelCom.Release(tags);
                            ExcelCom.Release(shape);
                            ExcelCom.Release(shapes);
                            ExcelCom.Release(slide);
                            ExcelCom.Release(slides);
                        }
                    }
                    ExcelCom.Release(shapes);
                    ExcelCom.Release(slide);
                }
                ExcelCom.Release(slides);
                // No match still gives ok true with found false, so callers can tell a missing
                // shape from a failure.
                return new { ok = true, found = false };
            }
            catch (Exception ex) { return new { ok = false, error = ex.Message }; }
            finally
            {
                ExcelCom.Release(presentation);
                ExcelCom.Release(app);
                // Delete errors are swallowed so cleanup cannot replace the result being returned.
                try { File.Delete(temp); } catch { }
            }
        }
    }
}
