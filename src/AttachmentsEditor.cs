/*
 * Keeps an in-memory list of attachments for one entry and gives the engine only ids and file
 * paths, never file contents. Existing files start as saved items, while the picker, drag-and-drop
 * and clipboard paste each call `attachment_add` and append items flagged `New`. `Save` sends the
 * full id list and resets that flag, and `Discard` asks the engine to drop only the unsaved ones.
 * Every change rebuilds the rows through `Render`, and the `Locked` check runs before each single
 * addition, so batches stop at the limit.
 */
namespace Zalvavio;

using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using Windows.ApplicationModel.DataTransfer;

// 控件只在内存里攒一张附件清单，保存的时候才一并交给引擎。
internal sealed class AttachmentsEditor {
	private readonly Engine engine;
	private readonly Action<string> report;
	/// <summary>
	/// Display order of attachments; the `New` flag marks items added since the last `Save` or
	/// since construction.
	/// </summary>
	private readonly List<Item> items;
	/// <summary>
	/// Ids as of the last save; `Save` compares its count with `items` to notice removals of saved
	/// items.
	/// </summary>
	private readonly HashSet<string> saved;
	private readonly StackPanel list;
	private readonly Button add;
	private readonly Button paste;

	// 免费档一张都不让加，付费档只卡到指定张数。
	private bool Locked => !License.Allows("attachments") && this.items.Count >= (License.Limit("attachments") ?? 0);

	private void Refuse() => this.report(License.Need("attachments") + "可在 帮助 › 账户等级与激活 里升级。");
	/// <summary>
	/// Decoded thumbnails keyed by attachment id, so each `Render` reuses them instead of asking
	/// the engine again.
	/// </summary>
	private readonly Dictionary<string, ImageSource> thumbnails;
	public StackPanel View { get; }

	public AttachmentsEditor(Engine engine, IEnumerable<JsonNode?> files, Action<string> report) {
		this.engine = engine;
		this.report = report;
		this.items = files.Select(
			f => new Item(Ui.Str(f!["id"]), Ui.Str(f["name"]), Ui.Num(f["size"]), false)).ToList();
		// The starting baseline: every passed-in file counts as already saved.
		this.saved = new HashSet<string>(this.items.Select(i => i.Id));
		this.thumbnails = [];
		this.list = new StackPanel { Spacing = 2 };
		this.add = Ui.Subtle(new Button());
		// `Locked` is checked again on click, because `Render` only swaps the icon and never
		// disables the button.
		this.add.Click += async (_, _) => { if (this.Locked) { this.Refuse(); } else { await this.Pick(); } };
		this.paste = Ui.Subtle(new Button());
		this.paste.Click += async (_, _) => { if (this.Locked) { this.Refuse(); } else { await this.Paste(); } };
		var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
		buttons.Children.Add(this.add);
		buttons.Children.Add(this.paste);
		this.View = new StackPanel { Spacing = 6, Width = 320 };
		this.View.Children.Add(this.list);
		this.View.Children.Add(buttons);
		this.View.Background = Ui.Solid(Colors.Transparent);
		this.View.AllowDrop = true;
		this.View.DragOver += (_, e) => {
			// Only file drops are accepted; any other payload is left unhandled and shows no copy
			// cursor.
			if (!e.DataView.Contains(StandardDataFormats.StorageItems)) { return; }
			e.AcceptedOperation = DataPackageOperation.Copy;
			e.DragUIOverride.Caption = "添加为附件";
			e.Handled = true;
		};
		this.View.Drop += async (_, e) => {
			if (!e.DataView.Contains(StandardDataFormats.StorageItems)) { return; }
			e.Handled = true;
			// The deferral keeps the drop alive across the awaits below, and `finally` completes
			// it even when reading the items throws.
			var deferral = e.GetDeferral();
			try {
				foreach (var item in await e.DataView.GetStorageItemsAsync()) {
					if (item is not Windows.Storage.StorageFile file) { continue; }
					// Checked per file, so dropping 4 files with room for 2 adds 2 and then
					// reports the limit.
					if (this.Locked) { this.Refuse(); break; }
					await this.Add(file.Path, null);
				}
			} catch (Exception error) {
				this.report(error.Message);
			} finally {
				deferral.Complete();
			}
		};
		// Fills in the button contents, which stay empty until the first render.
		this.Render();
	}

	// 保存表单的时候调一次；没有新加也没有移除就什么都不做。
	public async Task Save(string entry) {
		// Removing a saved item lowers `items.Count` below `saved.Count`, so 3 saved with 1
		// removed gives 2 ≠ 3 and the request is still sent.
		if (this.items.All(i => !i.New) && this.items.Count == this.saved.Count) { return; }
		// The engine gets the whole current id list rather than a diff; saved ids that are absent
		// from it are the removed ones.
		await this.engine.Request("attachment_save",
			new JsonObject { ["transaction"] = entry, ["ids"] = new JsonArray([.. this.items.Select(i => (JsonNode)i.Id)]) });
		// What was sent is stored now: the new items stay in the list as saved ones.
		for (var i = 0; i < this.items.Count; i++) { this.items[i] = this.items[i] with { New = false }; }
		// The new baseline is exactly what was sent.
		this.saved.Clear();
		this.saved.UnionWith(this.items.Select(i => i.Id));
		this.Render();
	}

	// 没保存就离开——新加的那些通知引擎删掉。
	public async Task Discard() {
		var ids = this.items.Where(i => i.New).Select(i => (JsonNode)i.Id).ToArray();
		if (ids.Length == 0) { return; }
		// A failed discard is ignored, and the new items are still dropped from the list below.
		try {
			await this.engine.Request("attachment_discard", new JsonObject { ["ids"] = new JsonArray(ids) });
		} catch {
		}
		this.items.RemoveAll(i => i.New);
	}

	// 清空清单，免得下一回打开时还看得见上一回的。
	public void Clear() {
		// Thumbnails are kept, so the cache still serves a later list with the same ids.
		this.items.Clear();
		this.saved.Clear();
		this.Render();
	}

	private void Render() {
		// Both buttons show a different glyph while `Locked`, so the limit is visible before a
		// click.
		this.add.Content = Ui.IconText(this.Locked ? "\uE72E" : "\uE723", "添加文件…");
		this.paste.Content = Ui.IconText(this.Locked ? "\uE72E" : "\uE77F", "粘贴图片");
		this.list.Children.Clear();
		foreach (var item in this.items) {
			var extension = Path.GetExtension(item.Name);
			var picture = Pictures.Contains(extension);
			var kind = picture ? "\uE8B9" : "\uE8A5";
			var name = Ui.Text(item.Name, 13);
			name.VerticalAlignment = VerticalAlignment.Center;
			var size = Ui.Secondary(Size(item.Size), 12);
			size.VerticalAlignment = VerticalAlignment.Center;
			var viewable = Viewable.Contains(extension);
			var open = Ui.Subtle(new Button { Content = Ui.Icon(viewable ? "\uE8A7" : "\uE74E"), Padding = new Thickness(6) });
			ToolTipService.SetToolTip(open, viewable ? "打开" : "这类文件不直接打开，另存为…");
			open.Click += async (_, _) => { await this.Open(item, viewable); };
			var remove = Ui.Subtle(new Button { Content = Ui.Icon("\uE74D"), Padding = new Thickness(6) });
			ToolTipService.SetToolTip(remove, "移除（保存后删除这个文件）");
			// A saved item only leaves the list here; it disappears from the engine's set when
			// `Save` sends ids without it.
			remove.Click += async (_, _) => {
				this.items.Remove(item);
				// 还没保存过的直接删掉引用，别等到关窗。
				if (item.New) {
					try {
						await this.engine.Request("attachment_discard", new JsonObject { ["ids"] = new JsonArray((JsonNode)item.Id) });
					} catch {
					}
				}
				this.Render();
			};
			var thumb = new Border {
				Width = 28, Height = 28, CornerRadius = new CornerRadius(4),
				Child = Ui.Icon(kind, 15, Ui.Res("TextFillColorSecondaryBrush"))
			};
			// 图片用同一种缩略的法子贴在图标位置：装饰而已，
			// 读不出来就留着原来的图标（HEIC/WebP 不一定有解码器）。
			if (picture && extension.ToLowerInvariant() is not (".heic" or ".heif" or ".webp")) { _ = this.Thumbnail(item, thumb); }
			var row = Ui.Row([GridLength.Auto, Ui.Star(), GridLength.Auto, GridLength.Auto, GridLength.Auto]
				, thumb, name, size, open, remove);
			row.ColumnSpacing = 8;
			this.list.Children.Add(row);
		}
	}

	// 图片附件的缩略小图。一次点解码好，后面每回 Render 都不重来。
	private async Task Thumbnail(Item item, Border into) {
		try {
			if (!this.thumbnails.TryGetValue(item.Id, out var source)) {
				var node = await this.engine.Request("attachment_open", new JsonObject { ["id"] = item.Id });
				var path = Ui.Str(node?["path"]);
				// No usable path leaves the icon as it is and caches nothing, so the next render
				// tries again.
				if (path.Length == 0 || !File.Exists(path)) { return; }
				// Decoding at 112 px gives four times the 28 px box, which keeps the image sharp
				// on scaled displays.
				var image = new BitmapImage { DecodePixelWidth = 112 };
				var memory = new Windows.Storage.Streams.InMemoryRandomAccessStream();
				try {
					await memory.WriteAsync((await File.ReadAllBytesAsync(path)).AsBuffer());
					// Writing leaves the stream position at the end, so it is rewound before
					// decoding.
					memory.Seek(0);
					await image.SetSourceAsync(memory);
				} finally {
					memory.Dispose();
				}
				this.thumbnails[item.Id] = source = image;
			}
			into.Child = new Image { Source = source, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
			ToolTipService.SetToolTip(into, new Image { Source = source, MaxWidth = 280, MaxHeight = 280 });
		} catch {
			// 读不出来就算了，图标照样在。
		}
	}

	/// <summary>
	/// 500 gives "500 B", 1536 gives "2 KB" (no decimals in KB) and 1,572,864 gives "1.5 MB"; the
	/// invariant culture keeps the dot as decimal separator.
	/// </summary>
	private static string Size(decimal bytes) => bytes < 1024 ? $"{bytes:0} B"
		: bytes < 1024 * 1024 ? (bytes / 1024).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " KB"
		: (bytes / (1024 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";

	// 这些格式直接用系统程序打开，其余的另存为。
	private static readonly HashSet<string> Viewable = new(StringComparer.OrdinalIgnoreCase) {
		".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".heic", ".heif",
		".pdf", ".ofd", ".txt", ".csv", ".rtf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx"
	};

	/// <summary>
	/// A subset of `Viewable` that picks the picture icon and decides whether a thumbnail is tried.
	/// </summary>
	private static readonly HashSet<string> Pictures = new(StringComparer.OrdinalIgnoreCase) {
		".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".heic", ".heif"
	};

	private async Task Pick() {
		var picker = new Windows.Storage.Pickers.FileOpenPicker();
		// A desktop app has to tie the picker to its window handle before showing it.
		WinRT.Interop.InitializeWithWindow.Initialize(picker, Ui.WindowHandle);
		picker.FileTypeFilter.Add("*");
		foreach (var file in await picker.PickMultipleFilesAsync()) {
			if (this.Locked) { this.Refuse(); break; }
			await this.Add(file.Path, null);
		}
	}

	/// <summary>
	/// A null `name` leaves naming to the engine; errors are reported, not thrown, so the pick and
	/// drop loops go on with the next file.
	/// </summary>
	private async Task Add(string path, string? name) {
		try {
			var request = new JsonObject { ["path"] = path };
			if (name is not null) { request["name"] = name; }
			var node = await this.engine.Request("attachment_add", request);
			// Id, name and size come from the engine's reply, not from the source file.
			this.items.Add(new Item(Ui.Str(node?["id"]), Ui.Str(node?["name"]), Ui.Num(node?["size"]), true));
			this.Render();
		} catch (Exception error) {
			this.report(error.Message);
		}
	}

	// 剪贴板里的图片先编码成临时 PNG 再当文件加进来，加完就删掉临时文件。
	private async Task Paste() {
		var content = Clipboard.GetContent();
		if (!content.Contains(StandardDataFormats.Bitmap)) {
			this.report("剪贴板里没有图片。");
			return;
		}
		// A GUID name keeps concurrent pastes from colliding in the temp folder.
		var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
		try {
			await File.WriteAllBytesAsync(path, await Png(content));
			await this.Add(path, $"粘贴图片 {DateTime.Now:yyyy-MM-dd HHmm}.png");
		} catch (Exception error) {
			this.report(error.Message);
		} finally {
			// Runs after `Add` has returned, so the temp file only needs to exist while
			// `attachment_add` handles it.
			File.Delete(path);
		}
	}

	internal static async Task<byte[]> Png(DataPackageView content) {
		using var stream = await (await content.GetBitmapAsync()).OpenReadAsync();
		return await Png(stream);
	}

	// A picture in any format the system decodes, as PNG bytes.
	internal static async Task<byte[]> Png(Windows.Storage.Streams.IRandomAccessStream stream) {
		// Any decodable format is converted to premultiplied BGRA8, which the PNG encoder accepts.
		var decoding = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
		using var picture = await decoding.GetSoftwareBitmapAsync(
			Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
		using var memory = new Windows.Storage.Streams.InMemoryRandomAccessStream();
		var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
			Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, memory);
		encoder.SetSoftwareBitmap(picture);
		await encoder.FlushAsync();
		// `memory.Size` is read after `FlushAsync`, when the encoded bytes are complete, and the
		// position is rewound before reading them back.
		var bytes = new byte[memory.Size];
		memory.Seek(0);
		await memory.ReadAsync(bytes.AsBuffer(), (uint)memory.Size, Windows.Storage.Streams.InputStreamOptions.None);
		return bytes;
	}

	// 能直接看的用系统程序打开，其余的另存为。
	private async Task Open(Item item, bool viewable) {
		try {
			var node = await this.engine.Request("attachment_open", new JsonObject { ["id"] = item.Id });
			var path = Ui.Str(node?["path"]);
			if (viewable) {
				// The engine's path is handed to the shell, which opens it with the default
				// program for its extension.
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
				return;
			}
			var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(item.Name) };
			WinRT.Interop.InitializeWithWindow.Initialize(picker, Ui.WindowHandle);
			var extension = Path.GetExtension(item.Name);
			// A save-type choice needs an extension, so a name without one is offered as `.bin`.
			picker.FileTypeChoices.Add("附件", new List<string> { extension.Length > 0 ? extension : ".bin" });
			var file = await picker.PickSaveFileAsync();
			// A cancelled picker returns null; otherwise an existing file at the chosen path is
			// overwritten.
			if (file is not null) { File.Copy(path, file.Path, true); }
		} catch (Exception error) {
			this.report(error.Message);
		}
	}

	/// <summary>
	/// An immutable record, so `Save` replaces entries through `with`, and `Remove` in a row
	/// handler finds its item by value.
	/// </summary>
	private sealed record Item(string Id, string Name, decimal Size, bool New);
}
