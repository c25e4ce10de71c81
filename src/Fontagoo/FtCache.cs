/*
 * Maps font names to ordered lists of FreeType cache face ids, and wraps a FreeType cache manager
 * that opens those faces on demand and returns glyph indices, scaled sizes and glyph images. A
 * static constructor builds the shared face table, the name table and one FreeType library. Each
 * instance then owns its own manager, character-map cache and image cache on top of that library.
 * When the manager needs a face, it calls FtcFaceRequestCallback, which opens the file, creates a
 * HarfBuzz font for it and attaches both to the face for later cleanup. Load flags live in one
 * unmanaged int that the callback reads and that EngineOnScaleChanged rewrites after flushing the
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Base;
using FreeType;
using static FreeType.FT;
using ftcCallback = FreeType.FT.FtcFaceRequester;
using FtFace = FreeType.FT.FT_FaceRec;
using Harfbuzz;
using FontagooNotoExtensions;

namespace Fontagoo {
    public unsafe class FtCache {
        /// <summary>
        /// Describes one font file in the face table. Darken feeds the per-face stem-darkening
        /// property, and FaceIndex picks a face inside a file that holds several faces.
        /// </summary>
        private struct FtCacheItem {
            public string FileName {get;}
            public bool Darken { get; }
            public int FaceIndex { get; }

            public FtCacheItem(string fileName, bool darken = true, int faceIndex = 0) {
                FileName = fileName;
                Darken = darken;
                FaceIndex = faceIndex;
            }
        }

        /// <summary>
        /// Face table where a FreeType cache face id n refers to element n-1, so ids start at 1 and
        /// IntPtr.Zero never names a face.
        /// </summary>
        private static FtCacheItem[] _cacheItems;

        /// <summary>
        /// Fallback list for one font name: ids are tried in array order, and a second list
        /// replaces it at large sizes.
        /// </summary>
        private class FtCacheFont {
            private int[] _cacheIds;

            // At or above the size threshold, the "display" versions of the fonts are used instead.
            private int[] _displayCacheIds;
            private float _displaySizeThreshold;


            public FtCacheFont(int[] cacheIds, int[] displayCacheIds=null, float displaySizeThreshold=float.MaxValue) {
                _cacheIds = cacheIds;
                _displayCacheIds = displayCacheIds;
                _displaySizeThreshold = displaySizeThreshold;
            }

            /// <summary>
            /// Example: "regular" has threshold 30, so size 29.5 gives the list starting with id 1
            /// (NotoSans-Regular) and size 30 gives the list starting with id 16
            /// (NotoSansDisplay-Regular). Fonts built without a display list keep the
            /// float.MaxValue threshold, so any finite size below it returns _cacheIds.
            /// </summary>
            public int[] cacheIdsForSize(float size) {
                if(size < _displaySizeThreshold) return _cacheIds;
                return _displayCacheIds;
            }
        }

        private static Dictionary<string, FtCacheFont> _nameFontDictionary;

        /// <summary>
        /// Serializes FT_New_Face calls, because every instance shares the one library in FtLib and
        /// FreeType does not allow concurrent face creation on a single library.
        /// </summary>
        private static object _ftLibLock;


        private static string _fontDir;

        /// <summary>
        /// The callbacks are held in static fields so the delegates stay alive while FreeType and
        /// HarfBuzz keep function pointers to them.
        /// </summary>
        private static ftcCallback _ftcFaceRequester;

        private static FtGenericFinalizer _ftcFaceFinalizer;
        private static Harfbuzz.HB.HbDestroyFuncDelegate _hbFaceFinalizer;

        public static System.IntPtr FtLib { get; private set; }

        /// <summary>
        /// Unmanaged block stored in a face's generic.data, which ties the HarfBuzz font created
        /// for that face to the face's lifetime.
        /// </summary>
        internal struct FtCacheResources {
            public System.IntPtr HbFont;
            public System.IntPtr DisposableHandle;
        }



        /// <summary>
        /// Face requester that the cache manager invokes when it needs a face that is not open. id
        /// is the 1-based face id, and data is the load-flags pointer passed to FTC_Manager_New.
        /// Returns 1 with no face when the file is absent; otherwise it returns FT_New_Face's error
        /// code.
        /// </summary>
        private static int FtcFaceRequestCallback(System.IntPtr id, System.IntPtr library, System.IntPtr data, out FT_FaceRec* face) {
            int result = 0;
            System.IDisposable disposable = null;

            FtCacheItem cacheItem = _cacheItems[(int)id-1];
            string fileName = System.IO.Path.Combine(_fontDir, cacheItem.FileName);

            if(!System.IO.File.Exists(fileName)) {
                Log.WriteError($"Could not find font file at {fileName}");
                face = null;
                return 1;
            }

            lock(_ftLibLock) {
                result = FT.FT_New_Face(library, fileName, cacheItem.FaceIndex, out face);
            }

            if(face != null) {
                // The flags are read at face creation, so a face keeps the flags that were current
                // when it was opened until the manager is reset.
                int loadFlags = *(int*)data.ToPointer();

                // Set per-face darkening if needed
                byte darken = (byte) (cacheItem.Darken ? 1 : 0);
                // Stem darkening is set per face from the table entry; the serif entries turn it
                // off.
                FT_Parameter darkenParameter = new FT_Parameter{
                    tag = FT_PARAM_TAG_STEM_DARKENING,
                    data = &darken,
                };
                FT_Face_Properties(face, 1, &darkenParameter);
                
                // HarfBuzz receives HbFaceFinalizer as the destroy callback for the face pointer
                // it holds.
                IntPtr hbFont = Harfbuzz.HB.hb_ft_font_create(face, _hbFaceFinalizer);
                Harfbuzz.HB.hb_ft_font_set_load_flags(hbFont, loadFlags);
                
                var c = (FtCacheResources*)Marshal.AllocHGlobal(sizeof(FtCacheResources)).ToPointer();
                c->HbFont = hbFont;

                if(disposable!=null) {
                    var h = GCHandle.Alloc(disposable);
                    c->DisposableHandle = GCHandle.ToIntPtr(h);
                } else {
                    c->DisposableHandle = IntPtr.Zero;
                }

                // FreeType calls generic.finalizer with the face when it discards the face, which
                // runs FtcFaceFinalizer and releases the HarfBuzz font and this block.
                face->generic.data = new IntPtr(c);
                face->generic.finalizer = Marshal.GetFunctionPointerForDelegate(_ftcFaceFinalizer);
            }

            return result;
        }

        /// <summary>
        /// Runs when FreeType discards a face. It destroys the HarfBuzz font, releases the GC
        /// handle if one was stored and frees the block allocated in the requester.
        /// </summary>
        private static void FtcFaceFinalizer(System.IntPtr ftFace) {
            if(ftFace != System.IntPtr.Zero) {
                var face = (FtFace*)ftFace.ToPointer();

                var c = (FtCacheResources*)face->generic.data.ToPointer();
                HB.hb_font_destroy(c->HbFont);
                if(c->DisposableHandle != System.IntPtr.Zero) {
                    var h = GCHandle.FromIntPtr(c->DisposableHandle);
                    ((IDisposable)h.Target).Dispose();
                    h.Free();
                }
                
                Marshal.FreeHGlobal(face->generic.data);
            }
        }

        /// <summary>
        /// HarfBuzz destroy callback for a font's face pointer; it closes the FreeType face.
        /// </summary>
        private static void HbFaceFinalizer(System.IntPtr ftFace) {
            if(ftFace != System.IntPtr.Zero) {
                FT.FT_Done_Face((FtFace*)ftFace.ToPointer());
            }
        }

        /// <summary>
        /// Runs once before first use. It fills both tables, creates the shared library, applies
        /// library-wide darkening settings to the cff and autofitter modules and publishes the
        /// library in FtLib.
        /// </summary>
        static FtCache() {
            // Order matters as the index is used as the FTC id
            _cacheItems = new FtCacheItem[] {
                new FtCacheItem("NotoSans-Regular.otf"),
                new FtCacheItem("NotoSansCJKjp-Regular.otf"),
                new FtCacheItem("NotoSansDevanagariUI-Regular.otf"),
                new FtCacheItem("NotoSansHebrew-Regular.otf"),
                new FtCacheItem("NotoSansThaiUI-Regular.otf"),
                new FtCacheItem("NotoSansArabicUI-Regular.otf"),

                new FtCacheItem("NotoSansCJKjp-Medium.otf"),
                new FtCacheItem("NotoSans-Medium.otf"),
                new FtCacheItem("NotoSansDevanagariUI-Medium.otf"),
                new FtCacheItem("NotoSansHebrew-Medium.otf"),
                new FtCacheItem("NotoSansThaiUI-Medium.otf"),
                new FtCacheItem("NotoSansArabicUI-Medium.otf"),

                new FtCacheItem("NotoSerif-Regular.otf", darken: false),
                new FtCacheItem("NotoSerifThai-Regular.otf", darken: false),
                new FtCacheItem("NotoSans-Italic.otf"),

                new FtCacheItem("NotoSansDisplay-Regular.otf"),
                new FtCacheItem("NotoSansDisplay-Medium.otf"),
                
                new FtCacheItem("NotoEmoji-Regular.ttf")
            };

            // Each list holds 1-based face ids in fallback order, and id 18 (NotoEmoji-Regular)
            // ends every list. The bold lists start with id 8 (NotoSans-Medium) because CJK Medium
            // sits at index 6. "italic" and "italics" share the same list.
            _nameFontDictionary = new Dictionary<string, FtCacheFont> {
                {"regular", new FtCacheFont(new int[] { 1, 2, 3, 4, 5, 6, 18 }, new int[] { 16, 2, 3, 4, 5, 6, 18}, 30)},
                {"bold", new FtCacheFont(new int[] { 8, 9, 10, 11, 12, 7, 18 }, new int[] { 17, 9, 10, 11, 12, 7, 18}, 20)},
                {"italic", new FtCacheFont(new int[] { 15, 2, 3, 4, 5, 6, 18 })},
                {"italics", new FtCacheFont(new int[] { 15, 2, 3, 4, 5, 6, 18 })},
                {"serif", new FtCacheFont(new int[] { 13, 14, 2, 3, 4, 6, 18 })},
            };

            _ftLibLock = new object();
            _fontDir = null;
            _ftcFaceRequester = FtcFaceRequestCallback;
            _ftcFaceFinalizer = FtcFaceFinalizer;
            _hbFaceFinalizer = HbFaceFinalizer;

            // The font directory is taken from the location of the first table entry, and every
            // requested file is then resolved relative to it.
            string fontPath = Utils.PathForResource(_cacheItems[0].FileName);
            if(fontPath == null) {
                Log.WriteError("Unable to find fonts!");
            }
            _fontDir = System.IO.Path.GetDirectoryName(fontPath);

            IntPtr library;
            FreeType.FT.FT_Init_FreeType(out library);

            int major = 0, minor = 0, patch = 0;
            FreeType.FT.FT_Library_Version(library, ref major, ref minor, ref patch);
            Log.WriteDebug($"using FreeType v{major}.{minor}.{patch}");

            var darkenParameters = new int[] { 500, 400, 1000, 0 };
            FreeType.FT.FT_Property_Set(library, "cff", "darkening-parameters", darkenParameters);
            FreeType.FT.FT_Property_Set(library, "autofitter", "darkening-parameters", darkenParameters);

            FtLib = library;
        }

        
        private Engine _engine;
        private IntPtr _ftcManager;
        private IntPtr _ftcCharacterMapCache;
        private IntPtr _ftcImageCache;

        private IntPtr _loadFlagsPtr;

        public FtCache(Engine engine) {
            _engine = engine;

            // Kept in unmanaged memory so the face requester, which receives only a raw pointer,
            // can read the current flags.
            _loadFlagsPtr = Marshal.AllocHGlobal(sizeof(int));
            *(int*)_loadFlagsPtr.ToPointer() = _engine.GetFtLoadFlags();

            // Allows as many open faces as the table has entries and up to 20 cached sizes. A byte
            // limit of 0 lets FreeType use its default.
            if(FTC_Manager_New(FtLib, (uint)_cacheItems.Length, 20, 0, _ftcFaceRequester, _loadFlagsPtr, ref _ftcManager) != 0) {
                throw new System.Exception("Unable to create Freetype cache manager");
            }
            if(FTC_CMapCache_New(_ftcManager, ref _ftcCharacterMapCache) != 0) {
                throw new System.Exception("Unable to create Freetype character map cache");
            }
            if(FTC_ImageCache_New(_ftcManager, ref _ftcImageCache) != 0) {
                throw new System.Exception("Unable to create Freetype glyph cache");
            }

            engine.ScaleChanged += EngineOnScaleChanged;
        }

        /// <summary>
        /// Finalizer. Closing the manager also releases the faces and caches created on it.
        /// </summary>
        ~FtCache() {
            _engine.ScaleChanged -= EngineOnScaleChanged;
            if(_ftcManager != System.IntPtr.Zero) {
                FTC_Manager_Done(_ftcManager);
            }

            if(_loadFlagsPtr != IntPtr.Zero) {
                Marshal.FreeHGlobal(_loadFlagsPtr);
            }
        }

        /// <summary>
        /// Compares the stored flags with the engine's current ones. On a change it resets the
        /// manager, so every face is reopened and its HarfBuzz font picks up the new flags, which
        /// are written to the shared int that the requester reads.
        /// </summary>
        private void EngineOnScaleChanged() {
            int currentLoadFlags = *(int*)_loadFlagsPtr.ToPointer();
            int loadFlags = _engine.GetFtLoadFlags();
            if(currentLoadFlags != loadFlags) {
                Log.WriteDebug($"FtCache load flags changed ({currentLoadFlags} -> {loadFlags}). Flushing cache.");
                FTC_Manager_Reset(_ftcManager);
                *(int*)_loadFlagsPtr.ToPointer() = loadFlags;
            }
        }

        /// <summary>
        /// Releases a node handed out by GlyphLookup so the image cache may evict it; IntPtr.Zero
        /// is ignored.
        /// </summary>
        public void UnrefNode(System.IntPtr node) {
            if(node != System.IntPtr.Zero) {
                FTC_Node_Unref(node, _ftcManager);
            }
        }

        /// <summary>
        /// Name matching ignores case. An unknown name logs an error and yields an empty sequence.
        /// Ids are returned as IntPtr because FreeType cache face ids are pointers.
        /// </summary>
        public IEnumerable<System.IntPtr> GetCacheIdsForFontName(string name, float size) {
            name = name.ToLowerInvariant();
            FtCacheFont cacheIds;
            if(_nameFontDictionary.TryGetValue(name, out cacheIds)) {
                return cacheIds.cacheIdsForSize(size).Select(x=>(IntPtr)x);
            } else {
                Log.WriteError($"GetCacheIdsForFontName called on unknown name {name}!");
                return new System.IntPtr[0];
            }
        }

        /// <summary>
        /// Returns the glyph index for char_code in the face, or 0 when the face does not map it;
        /// callers use the 0 to move on to the next fallback face. A negative cmap_index selects
        /// the face's default character map.
        /// </summary>
        public uint CharacterMapLookup(System.IntPtr faceId, uint char_code, int cmap_index = -1) {
            return FTC_CMapCache_Lookup(_ftcCharacterMapCache, faceId, cmap_index, char_code);
        }

        /// <summary>
        /// Sizes are 26.6 fixed-point points (pixel = 0) at a resolution of 72 dpi times scale.
        /// Example: size 12 and scale 2 give width and height 768 at 144 dpi, which FreeType turns
        /// into 24 pixels per em. Returns IntPtr.Zero when the lookup fails.
        /// </summary>
        public System.IntPtr SizeLookup(System.IntPtr faceId, float size, float scale) {
            var scaler = new FTC_ScalerRec {
                face_id = faceId,
                width = (uint)(size * 64),
                height = (uint)(size * 64),
                pixel = 0,
                x_res = (uint)(scale * 72),
                y_res = (uint)(scale * 72)
            };
            if(FTC_Manager_LookupSize(_ftcManager, &scaler, out IntPtr rec) != 0) {
                return IntPtr.Zero;
            }
            return rec;
        }

        /// <summary>
        /// Builds the same scaler as SizeLookup and fetches the glyph image from the image cache.
        /// The returned glyph belongs to the cache and stays valid only while cacheNode is held, so
        /// the caller copies it and then passes cacheNode to UnrefNode.
        /// </summary>
        public System.IntPtr GlyphLookup(System.IntPtr faceId, float size, float scale, uint loadFlags, uint glyphIndex, out System.IntPtr cacheNode) {
            var scaler = new FTC_ScalerRec {
                face_id = faceId,
                width = (uint)(size * 64),
                height = (uint)(size * 64),
                pixel = 0,
                x_res = (uint)(scale * 72),
                y_res = (uint)(scale * 72)
            };

            if(FTC_ImageCache_LookupScaler(_ftcImageCache, &scaler, loadFlags, glyphIndex, out IntPtr glyph, out cacheNode) != 0) {
                return IntPtr.Zero;
            }
            return glyph;
        }

    }
}
