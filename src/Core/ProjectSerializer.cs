/*
 * Writes a Project to an indented JSON document and reads it back. The rectified and cropped
 * bitmaps are kept as PNG files beside the JSON. Save works in a fixed order: metadata, source
 * path, calibration, measurements, crop, images, layers, then pane flags. It writes the PNGs, and
 * removes the sidecar of an image the project no longer has, before the JSON text, and only after
 * that records the file path and clears the modified flag.
 * Load reads the same keys and fills each missing key with a default; for scale and pane
 * visibility the fallback is a value derived from other loaded data. Image paths are stored
 * relative to the JSON file's folder and resolved back against it by the private helpers.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace BuildingSketcher2.Core;

/// <summary>
/// JSON テキスト形式（画像は PNG ファイル）でプロジェクトを保存・読込する。
/// </summary>
public static class ProjectSerializer
{
	/// <summary>作品を指定パスに保存する。</summary>
	public static void Save(Project project, string jsonPath)
	{
		// Images and relative paths are anchored to the JSON file's folder; taking the full path
		// first means a bare file name such as "a.json" still yields a real directory instead of
		// an empty one.
		string dir = Path.GetDirectoryName(Path.GetFullPath(jsonPath)) ?? ".";
		// The JSON name without extension becomes the prefix of the PNG sidecar files, e.g.
		// facade.json gives facade-rectified.png and facade-cropped.png.
		string name = Path.GetFileNameWithoutExtension(jsonPath);

		var root = new JsonObject();
		root["application"] = "BuildingSketcher2";
		root["version"]     = AppVersion.Full;
		root["savedBy"]     = Environment.UserName;
		// UTC in the round-trip "O" format, so the stored text does not depend on the local time
		// zone or culture.
		root["savedAt"]     = DateTime.UtcNow.ToString("O");

		// ── 元画像パス ───────────────────────────────────────────────
		if (project.SourceImagePath != null)
			root["sourceImagePath"] = MakeRelative(dir, project.SourceImagePath);

		// ── 校正・変換情報 ────────────────────────────────────────────
		if (project.Corners.Length > 0)
		{
			// Each point is written as a two-element [x, y] array, the shape Load reads back by
			// index; the key is left out entirely when there are no corners.
			var ca = new JsonArray();
			foreach (var c in project.Corners)
			{
				var pt = new JsonArray();
				pt.Add(c.X);
				pt.Add(c.Y);
				ca.Add(pt);
			}
			root["corners"] = ca;
		}
		if (project.ReferencePoints.Length > 0)
		{
			var rpa = new JsonArray();
			foreach (var rp in project.ReferencePoints)
			{
				var pt = new JsonArray();
				pt.Add(rp.X);
				pt.Add(rp.Y);
				rpa.Add(pt);
			}
			root["referencePoints"] = rpa;
		}
		// Scale values are written even when zero, so Load's fallback to the single pixelsPerMeter
		// key only applies to files that lack these keys.
		root["referenceLengthM"] = project.ReferenceLengthM;
		root["pixelsPerMeterH"]  = project.PixelsPerMeterH;
		root["pixelsPerMeterV"]  = project.PixelsPerMeterV;
		root["isNonUniformScale"] = project.IsNonUniformScale;
		if (project.ReferencePointsV.Length > 0)
		{
			var rpV = new JsonArray();
			foreach (var rp in project.ReferencePointsV)
			{
				var pt = new JsonArray();
				pt.Add(rp.X);
				pt.Add(rp.Y);
				rpV.Add(pt);
			}
			root["referencePointsV"] = rpV;
		}
		root["referenceLengthMV"] = project.ReferenceLengthMV;
		root["modelScale"]        = project.ModelScale;

		// ── 計測点 ────────────────────────────────────────────────────
		var mArr = new JsonArray();
		// Both the pixel and metre distances are stored as values; Load restores them as read,
		// without recomputing from the points.
		foreach (var m in project.Measurements)
			mArr.Add(new JsonObject
			{
				["label"]  = m.Label,
				["x1"]     = m.Point1.X, ["y1"] = m.Point1.Y,
				["x2"]     = m.Point2.X, ["y2"] = m.Point2.Y,
				["distPx"] = m.DistancePx, ["distM"] = m.DistanceM,
				["visible"] = m.IsVisible
			});
		root["measurements"] = mArr;

		// ── 切出し矩形 ────────────────────────────────────────────────
		if (project.CropRect is { } cr)
		{
			// Order is left, top, right, bottom; Load accepts the array only when it has exactly
			// four entries.
			var cra = new JsonArray();
			cra.Add(cr.Left); cra.Add(cr.Top);
			cra.Add(cr.Right); cra.Add(cr.Bottom);
			root["cropRect"] = cra;
		}

		// ── 画像ファイル保存 ──────────────────────────────────────────
		if (project.RectifiedImage != null)
		{
			// Only the file name is recorded, so the JSON and its PNGs can move together;
			// File.Create in SaveBitmap overwrites an existing PNG of the same name.
			string fn = name + "-rectified.png";
			SaveBitmap(project.RectifiedImage, Path.Combine(dir, fn));
			root["rectifiedImagePath"] = fn;
		}
		// Without the image, a PNG of that name left by an earlier save is removed, since Load
		// would otherwise fall back to it.
		else File.Delete(Path.Combine(dir, name + "-rectified.png"));
		if (project.CroppedImage != null)
		{
			string fn = name + "-cropped.png";
			SaveBitmap(project.CroppedImage, Path.Combine(dir, fn));
			root["croppedImagePath"] = fn;
		}
		else File.Delete(Path.Combine(dir, name + "-cropped.png"));

		// ── レイヤー（ポリライン + 要素プロパティ）──────────────────
		var lArr = new JsonArray();
		foreach (var layer in project.Layers)
		{
			var plArr = new JsonArray();
			foreach (var pl in layer.Polylines)
			{
				var ptsArr = new JsonArray();
				foreach (var p in pl.Points)
				{
					var ptArr = new JsonArray();
					ptArr.Add(p.X); ptArr.Add(p.Y);
					ptsArr.Add(ptArr);
				}
				var polyNode = new JsonObject
				{
					["name"]     = pl.Name,
					["type"]     = pl.ElementType.ToString(),
					["formKind"] = pl.FormKind.ToString(),
					["closed"]   = pl.IsClosed,
					["points"]   = ptsArr
				};
				// 円弧メタデータ（弧の場合のみ保存）
				if (pl.ArcRadius > 0f)
				{
					// A positive radius marks the polyline as an arc; Load applies the same test,
					// so arc fields of a polyline with zero radius are neither written nor
					// restored.
					polyNode["arcCx"]   = pl.ArcCenter.X;
					polyNode["arcCy"]   = pl.ArcCenter.Y;
					polyNode["arcR"]    = pl.ArcRadius;
					polyNode["arcA0"]   = pl.ArcStartAngle;
					polyNode["arcSweep"]= pl.ArcSweepAngle;
				}
				// 型枠パラメータ（設定されている場合のみ保存）
				if (pl.FormParamRight > 0f)
				{
					// All five form parameters depend on the right value alone; when it is zero or
					// negative none are written, and Load then reads all five as 0.
					polyNode["fLeft"]   = pl.FormParamLeft;
					polyNode["fRight"]  = pl.FormParamRight;
					polyNode["fBottom"] = pl.FormParamBottom;
					polyNode["fBaseY"]  = pl.FormParamBaseY;
					polyNode["fApexY"]  = pl.FormParamApexY;
				}
				// 複合数値型枠の個別アーチ列
				if (pl.FormArcs.Count > 0)
				{
					// FromIdx and ToIdx are written as integers and read back with GetValue<int>,
					// so they must stay whole numbers.
					var fac = new JsonArray();
					foreach (var fa in pl.FormArcs)
						fac.Add(new JsonObject
						{
							["cx"]    = fa.Center.X,
							["cy"]    = fa.Center.Y,
							["r"]     = fa.Radius,
							["a0"]    = fa.StartAngle,
							["sweep"] = fa.SweepAngle,
							["from"]  = fa.FromIdx,
							["to"]    = fa.ToIdx
						});
					polyNode["formArcs"] = fac;
				}
				plArr.Add(polyNode);
			}
			lArr.Add(new JsonObject
			{
				["name"]      = layer.Name,
				["color"]     = layer.ColorHex,
				["visible"]   = layer.IsVisible,
				["polylines"] = plArr
			});
		}
		root["layers"] = lArr;

		// ── 表示設定 ─────────────────────────────────────────────────
		root["sourcePaneVisible"] = project.SourcePaneVisible;
		root["rectifiedPaneVisible"] = project.RectifiedPaneVisible;
		root["croppedPaneVisible"] = project.CroppedPaneVisible;
		root["calibratedPaneVisible"] = project.CalibratedPaneVisible;

		// Written after the PNGs; if any write throws, ProjectFilePath and IsModified below keep
		// their previous values.
		File.WriteAllText(jsonPath, root.ToJsonString(_jsonOptions));
		project.ProjectFilePath = jsonPath;
		project.IsModified = false;
	}

	/// <summary>作品を読み込む。</summary>
	public static Project Load(string jsonPath)
	{
		// Derived the same way as in Save, so the fallback PNG names match what Save would write
		// for this file name.
		string dir  = Path.GetDirectoryName(Path.GetFullPath(jsonPath)) ?? ".";
		string name = Path.GetFileNameWithoutExtension(jsonPath);

		// The text must parse to a JSON object; otherwise AsObject throws and no project is
		// returned.
		var root = JsonNode.Parse(File.ReadAllText(jsonPath))!.AsObject();
		var project = new Project { ProjectFilePath = jsonPath, IsModified = false };

		// ── 元画像パス ───────────────────────────────────────────────
		if (root["sourceImagePath"] is JsonValue sv)
		{
			string stored = sv.GetValue<string>();
			string abs    = ResolveAbsolute(dir, stored);
			// A source image that no longer exists is skipped, leaving SourceImagePath and
			// SourceImage unset while the rest of the project still loads.
			if (File.Exists(abs))
			{
				project.SourceImagePath = abs;
				project.SourceImage     = SKBitmap.Decode(abs);
			}
		}

		// ── 校正情報 ─────────────────────────────────────────────────
		if (root["corners"] is JsonArray ca)
			project.Corners = ca.Select(n => new SKPoint(
				(float)n![0]!.GetValue<double>(),
				(float)n![1]!.GetValue<double>())).ToArray();

		if (root["referencePoints"] is JsonArray rpa)
			project.ReferencePoints = rpa.Select(n => new SKPoint(
				(float)n![0]!.GetValue<double>(),
				(float)n![1]!.GetValue<double>())).ToArray();

		project.ReferenceLengthM = root["referenceLengthM"]?.GetValue<double>() ?? 0;
		// For files with only the single pixelsPerMeter key, e.g. pixelsPerMeter 120 with no H or
		// V keys, H becomes 120 and V also becomes 120, because V falls back to the already
		// resolved H.
		double legacyPpm         = root["pixelsPerMeter"]?.GetValue<double>() ?? 0;
		project.PixelsPerMeterH  = root["pixelsPerMeterH"]?.GetValue<double>() ?? legacyPpm;
		project.PixelsPerMeterV  = root["pixelsPerMeterV"]?.GetValue<double>() ?? project.PixelsPerMeterH;
		project.IsNonUniformScale = root["isNonUniformScale"]?.GetValue<bool>() ?? false;

		if (root["referencePointsV"] is JsonArray rpVArr)
			project.ReferencePointsV = rpVArr.Select(n => new SKPoint(
				(float)n![0]!.GetValue<double>(),
				(float)n![1]!.GetValue<double>())).ToArray();

		project.ReferenceLengthMV = root["referenceLengthMV"]?.GetValue<double>() ?? 0;

		// Missing scale defaults to 50.
		project.ModelScale = root["modelScale"]?.GetValue<int>() ?? 50;

		// ── 計測点 ────────────────────────────────────────────────────
		if (root["measurements"] is JsonArray mArr)
			foreach (var mNode in mArr)
			{
				// Each missing measurement field gets a default: empty label, zero coordinates and
				// distances, visible.
				var m = mNode!.AsObject();
				project.Measurements.Add(new Measurement
				{
					Label      = m["label"]?.GetValue<string>() ?? "",
					Point1     = new SKPoint((float)(m["x1"]?.GetValue<double>() ?? 0),
					                         (float)(m["y1"]?.GetValue<double>() ?? 0)),
					Point2     = new SKPoint((float)(m["x2"]?.GetValue<double>() ?? 0),
					                         (float)(m["y2"]?.GetValue<double>() ?? 0)),
					DistancePx = m["distPx"]?.GetValue<double>() ?? 0,
					DistanceM  = m["distM"]?.GetValue<double>() ?? 0,
					IsVisible  = m["visible"]?.GetValue<bool>() ?? true
				});
			}

		// ── 切出し矩形 ────────────────────────────────────────────────
		if (root["cropRect"] is JsonArray cr && cr.Count == 4)
			project.CropRect = new SKRectI(
				cr[0]!.GetValue<int>(), cr[1]!.GetValue<int>(),
				cr[2]!.GetValue<int>(), cr[3]!.GetValue<int>());

		// ── 補正済み画像 ─────────────────────────────────────────────
		string rectPath = ResolveImagePath(root, "rectifiedImagePath", dir, name + "-rectified.png");
		// A missing PNG leaves the image null, which also sets the pane-visibility defaults
		// further down.
		if (File.Exists(rectPath))
			project.RectifiedImage = SKBitmap.Decode(rectPath);

		// ── 切出し済み画像 ────────────────────────────────────────────
		string cropPath = ResolveImagePath(root, "croppedImagePath", dir, name + "-cropped.png");
		if (File.Exists(cropPath))
			project.CroppedImage = SKBitmap.Decode(cropPath);

		// ── レイヤー ─────────────────────────────────────────────────
		if (root["layers"] is JsonArray lArr)
		{
			foreach (var lNode in lArr)
			{
				var lObj = lNode!.AsObject();
				var layer = new Layer
				{
					Name     = lObj["name"]?.GetValue<string>() ?? "Layer",
					ColorHex = lObj["color"]?.GetValue<string>() ?? "#2196F3",
					IsVisible= lObj["visible"]?.GetValue<bool>() ?? true
				};

				if (lObj["polylines"] is JsonArray plArr)
				{
					foreach (var plNode in plArr)
					{
						var plObj = plNode!.AsObject();
						// When the name is missing or unknown, TryParse fails and the out variable
						// holds the enum's default value.
						_ = Enum.TryParse<DrawElementType>(plObj["type"]?.GetValue<string>(), out var elemType);
						_ = Enum.TryParse<FormType>(plObj["formKind"]?.GetValue<string>(), out var formKind);
						var pl = new Polyline
						{
							Name        = plObj["name"]?.GetValue<string>() ?? "Element",
							IsClosed    = plObj["closed"]?.GetValue<bool>() ?? false,
							ElementType = elemType,
							FormKind    = formKind
						};

						// Points use the same [x, y] array shape that Save writes.
						if (plObj["points"] is JsonArray ptsArr)
							foreach (var ptNode in ptsArr)
								pl.Points.Add(new SKPoint(
									(float)ptNode![0]!.GetValue<double>(),
									(float)ptNode![1]!.GetValue<double>()));

						// 円弧メタデータ復元
						float arcR = (float)(plObj["arcR"]?.GetValue<double>() ?? 0);
						// Arc fields are restored only for a positive radius, mirroring the
						// condition in Save.
						if (arcR > 0f)
						{
							pl.ArcCenter     = new SKPoint(
								(float)(plObj["arcCx"]?.GetValue<double>() ?? 0),
								(float)(plObj["arcCy"]?.GetValue<double>() ?? 0));
							pl.ArcRadius     = arcR;
							pl.ArcStartAngle = (float)(plObj["arcA0"]?.GetValue<double>() ?? 0);
							pl.ArcSweepAngle = (float)(plObj["arcSweep"]?.GetValue<double>() ?? 0);
						}
						// 型枠パラメータ復元
						pl.FormParamLeft   = (float)(plObj["fLeft"]?.GetValue<double>()   ?? 0);
						pl.FormParamRight  = (float)(plObj["fRight"]?.GetValue<double>()  ?? 0);
						pl.FormParamBottom = (float)(plObj["fBottom"]?.GetValue<double>() ?? 0);
						pl.FormParamBaseY  = (float)(plObj["fBaseY"]?.GetValue<double>()  ?? 0);
						pl.FormParamApexY  = (float)(plObj["fApexY"]?.GetValue<double>()  ?? 0);
						// 複合数値型枠 個別アーチ復元
						if (plObj["formArcs"] is JsonArray faArr)
							foreach (var faNode in faArr)
							{
								var faObj = faNode!.AsObject();
								pl.FormArcs.Add(new FormArc(
									new SKPoint(
										(float)(faObj["cx"]?.GetValue<double>() ?? 0),
										(float)(faObj["cy"]?.GetValue<double>() ?? 0)),
									(float)(faObj["r"]?.GetValue<double>() ?? 0),
									(float)(faObj["a0"]?.GetValue<double>() ?? 0),
									(float)(faObj["sweep"]?.GetValue<double>() ?? 0),
									faObj["from"]?.GetValue<int>() ?? 0,
									faObj["to"]?.GetValue<int>() ?? 0));
							}
						// Polylines with fewer than two points are dropped, after all of their
						// fields have been read.
						if (pl.Points.Count >= 2)
							layer.Polylines.Add(pl);
					}
				}
				project.Layers.Add(layer);
			}
		}

		// ── 表示設定 ─────────────────────────────────────────────────
		project.SourcePaneVisible = root["sourcePaneVisible"]?.GetValue<bool>() ?? true;
		// When the key is absent, the pane is shown only if its image was loaded above, so these
		// lines must stay after the image steps.
		project.RectifiedPaneVisible = root["rectifiedPaneVisible"]?.GetValue<bool>()
			?? project.RectifiedImage != null;
		project.CroppedPaneVisible = root["croppedPaneVisible"]?.GetValue<bool>()
			?? project.CroppedImage != null;
		// Evaluated after all calibration fields have been assigned.
		project.CalibratedPaneVisible = root["calibratedPaneVisible"]?.GetValue<bool>()
			?? project.IsCalibrated;

		return project;
	}

	// ── ヘルパー ─────────────────────────────────────────────────────────────

	static string ResolveImagePath(JsonObject root, string key, string dir, string fallback)
	{
		// A stored name, relative or absolute, takes precedence; the name built from the current
		// JSON file is used only when the key is absent.
		if (root[key] is JsonValue v)
			return ResolveAbsolute(dir, v.GetValue<string>());
		return Path.Combine(dir, fallback);
	}

	/// <summary>相対パスを絶対パスに解決する。</summary>
	static string ResolveAbsolute(string dir, string stored) =>
		Path.IsPathRooted(stored) ? stored
			: Path.GetFullPath(Path.Combine(dir, stored));

	/// <summary>
	/// If GetRelativePath throws, the absolute path is stored instead, and ResolveAbsolute returns
	/// it unchanged on load.
	/// </summary>
	static string MakeRelative(string dir, string fullPath)
	{
		try { return Path.GetRelativePath(dir, fullPath); }
		catch { return fullPath; }
	}

	static void SaveBitmap(SKBitmap bitmap, string path)
	{
		// The image, encoded data and file stream are all disposed on return; PNG is lossless, so
		// the quality argument does not reduce fidelity.
		using var image = SKImage.FromBitmap(bitmap);
		using var data  = image.Encode(SKEncodedImageFormat.Png, 100);
		using var stream = File.Create(path);
		data.SaveTo(stream);
	}

	/// <summary>
	/// Shared by every Save call so the JSON is written indented.
	/// </summary>
	static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
}
