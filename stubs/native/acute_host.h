/*
 * The host function table (AcHostVtbl) and the structs it passes, as the plug-in lays them out in
 * Nest32.cs (C# structs, sequential, default packing). Used by the stand-in core
 * (acute_core.c). Strings are UTF-16 (char16_t), NUL-terminated; buffer capacities count char16_t
 * including the NUL. The managed delegates are Cdecl, the only convention on x64/ARM64.
 * Offsets are given as x64 / x86.
 */
#ifndef ACUTE_HOST_H
#define ACUTE_HOST_H
#include <uchar.h>
#ifndef ACB
#define ACB   /* cdecl */
#endif
typedef struct AcPt { double x, y; } AcPt;                                   /* 16 / 16 */
typedef struct AcBox { double minx, miny, maxx, maxy; int valid; } AcBox;    /* 40 / 40 */
typedef struct AcChainSeg { AcPt a, b; double bulge; } AcChainSeg;           /* 40 / 40 */

typedef struct AcAttribSet {                 /* sizeof 72 (x64) / 56 (x86) */
    unsigned int size;                           /* +0 / +0 */
    const char16_t* refHandle;                    /* +8 / +4 */
    const char16_t* const* tags;                  /* +16 / +8 */
    const char16_t* const* values;                /* +24 / +12 */
    int n;                                       /* +32 / +16 */
    int flags;                                   /* +36 / +20 */
    double height;                               /* +40 / +24 */
    AcPt at;                                     /* +48 / +32 */
    const char16_t* layer;                        /* +64 / +48 */
} AcAttribSet;
typedef struct AcBlockMake {                 /* sizeof 128 (x64) / 88 (x86) */
    unsigned int size;                           /* +0 / +0 */
    const char16_t* const* handles;               /* +8 / +4 */
    int nHandles;                                /* +16 / +8 */
    const char16_t* name;                         /* +24 / +12 */
    AcPt basePt;                                 /* +32 / +16 */
    int flags;                                   /* +48 / +32 */
    const char16_t* layer;                        /* +56 / +36 */
    const char16_t* const* attTags;               /* +64 / +40 */
    const char16_t* const* attValues;             /* +72 / +44 */
    int nAtts;                                   /* +80 / +48 */
    double attHeight;                            /* +88 / +56 */
    AcPt attAt;                                  /* +96 / +64 */
    const char16_t* attLayer;                     /* +112 / +80 */
    int attFlags;                                /* +120 / +84 */
} AcBlockMake;
typedef struct AcCircleIn {                 /* sizeof 64 (x64) / 56 (x86) */
    const char16_t* handle;                       /* +0 / +0 */
    const char16_t* layer;                        /* +8 / +4 */
    AcPt center;                                 /* +16 / +8 */
    double radius;                               /* +32 / +24 */
    int isArc;                                   /* +40 / +32 */
    double startAng;                             /* +48 / +40 */
    double endAng;                               /* +56 / +48 */
} AcCircleIn;
typedef struct AcCurveIn {                 /* sizeof 32 (x64) / 20 (x86) */
    const char16_t* handle;                       /* +0 / +0 */
    const char16_t* layer;                        /* +8 / +4 */
    const AcPt* pts;                             /* +16 / +8 */
    int nPts;                                    /* +24 / +12 */
    int closed;                                  /* +28 / +16 */
} AcCurveIn;
typedef struct AcDimIn {                 /* sizeof 120 (x64) / 104 (x86) */
    const char16_t* handle;                       /* +0 / +0 */
    const char16_t* layer;                        /* +8 / +4 */
    const char16_t* text;                         /* +16 / +8 */
    int kind;                                    /* +24 / +12 */
    AcPt p1;                                     /* +32 / +16 */
    AcPt p2;                                     /* +48 / +32 */
    AcPt textPos;                                /* +64 / +48 */
    double measurement;                          /* +80 / +64 */
    double rotationRad;                          /* +88 / +72 */
    double scale;                                /* +96 / +80 */
    double linearFactor;                         /* +104 / +88 */
    int usingDefaultTextPos;                     /* +112 / +96 */
} AcDimIn;
typedef struct AcDimOrder {                 /* sizeof 112 (x64) / 104 (x86) */
    int kind;                                    /* +0 / +0 */
    AcPt p1;                                     /* +8 / +8 */
    AcPt p2;                                     /* +24 / +24 */
    AcPt p3;                                     /* +40 / +40 */
    AcPt at;                                     /* +56 / +56 */
    double angleRad;                             /* +72 / +72 */
    double aux;                                  /* +80 / +80 */
    const char16_t* text;                         /* +88 / +88 */
    const char16_t* layer;                        /* +96 / +92 */
    double scale;                                /* +104 / +96 */
} AcDimOrder;
typedef struct AcEntEdit {                 /* sizeof 80 (x64) / 56 (x86) */
    unsigned int size;                           /* +0 / +0 */
    const char16_t* handle;                       /* +8 / +4 */
    unsigned int mask;                           /* +16 / +8 */
    int color;                                   /* +20 / +12 */
    int color2;                                  /* +24 / +16 */
    const char16_t* layer;                        /* +32 / +20 */
    double height;                               /* +40 / +24 */
    double widthFactor;                          /* +48 / +32 */
    const char16_t* text;                         /* +56 / +40 */
    const AcChainSeg* segs;                      /* +64 / +44 */
    int nSegs;                                   /* +72 / +48 */
    int closed;                                  /* +76 / +52 */
} AcEntEdit;
typedef struct AcEntIn {                 /* sizeof 328 (x64) / 288 (x86) */
    unsigned int size;                           /* +0 / +0 */
    const char16_t* handle;                       /* +8 / +4 */
    const char16_t* layer;                        /* +16 / +8 */
    const char16_t* objectName;                   /* +24 / +12 */
    int kind;                                    /* +32 / +16 */
    int color;                                   /* +36 / +20 */
    AcBox box;                                   /* +40 / +24 */
    const AcChainSeg* segs;                      /* +80 / +64 */
    int nSegs;                                   /* +88 / +68 */
    int closed;                                  /* +92 / +72 */
    AcPt center;                                 /* +96 / +80 */
    double radius;                               /* +112 / +96 */
    double startAng;                             /* +120 / +104 */
    double endAng;                               /* +128 / +112 */
    const char16_t* text;                         /* +136 / +120 */
    double height;                               /* +144 / +128 */
    double widthFactor;                          /* +152 / +136 */
    double rotation;                             /* +160 / +144 */
    AcPt insert;                                 /* +168 / +152 */
    double scale;                                /* +184 / +168 */
    const char16_t* blockName;                    /* +192 / +176 */
    const char16_t* ownerBlock;                   /* +200 / +180 */
    const char16_t* container;                    /* +208 / +184 */
    double zMin;                                 /* +216 / +192 */
    double zMax;                                 /* +224 / +200 */
    const AcPt* ctrlPts;                         /* +232 / +208 */
    int nCtrl;                                   /* +240 / +212 */
    double length;                               /* +248 / +216 */
    AcPt dimP1;                                  /* +256 / +224 */
    AcPt dimP2;                                  /* +272 / +240 */
    double measurement;                          /* +288 / +256 */
    double dimRotation;                          /* +296 / +264 */
    const char16_t* linetype;                     /* +304 / +272 */
    int lineWeight;                              /* +312 / +276 */
    const char16_t* attTag;                       /* +320 / +280 */
} AcEntIn;
typedef struct AcEntNew {                 /* sizeof 152 (x64) / 120 (x86) */
    unsigned int size;                           /* +0 / +0 */
    int kind;                                    /* +4 / +4 */
    const char16_t* layer;                        /* +8 / +8 */
    int color;                                   /* +16 / +12 */
    const char16_t* match;                        /* +24 / +16 */
    const AcChainSeg* segs;                      /* +32 / +20 */
    int nSegs;                                   /* +40 / +24 */
    int closed;                                  /* +44 / +28 */
    const double* startWidths;                   /* +48 / +32 */
    const double* endWidths;                     /* +56 / +36 */
    AcPt center;                                 /* +64 / +40 */
    double radius;                               /* +80 / +56 */
    AcPt at;                                     /* +88 / +64 */
    double height;                               /* +104 / +80 */
    double rotation;                             /* +112 / +88 */
    const char16_t* text;                         /* +120 / +96 */
    int align;                                   /* +128 / +100 */
    const char16_t* linetype;                     /* +136 / +104 */
    double ltscale;                              /* +144 / +112 */
} AcEntNew;
typedef struct AcEntQuery {                 /* sizeof 96 (x64) / 72 (x86) */
    unsigned int size;                           /* +0 / +0 */
    int flags;                                   /* +4 / +4 */
    const char16_t* prompt;                       /* +8 / +8 */
    const char16_t* types;                        /* +16 / +12 */
    const char16_t* layers;                       /* +24 / +16 */
    const char16_t* blockDef;                     /* +32 / +20 */
    const AcPt* pts;                             /* +40 / +24 */
    int nPts;                                    /* +48 / +28 */
    AcBox box;                                   /* +56 / +32 */
} AcEntQuery;
typedef struct AcFileExport {                 /* sizeof 56 (x64) / 40 (x86) */
    unsigned int size;                           /* +0 / +0 */
    const char16_t* const* handles;               /* +8 / +4 */
    int nHandles;                                /* +16 / +8 */
    const char16_t* path;                         /* +24 / +12 */
    AcPt basePt;                                 /* +32 / +16 */
    int flags;                                   /* +48 / +32 */
} AcFileExport;
typedef struct AcFileInsert {                 /* sizeof 64 (x64) / 56 (x86) */
    unsigned int size;                           /* +0 / +0 */
    const char16_t* path;                         /* +8 / +4 */
    const char16_t* name;                         /* +16 / +8 */
    AcPt at;                                     /* +24 / +16 */
    double rotation;                             /* +40 / +32 */
    double scale;                                /* +48 / +40 */
    const char16_t* layer;                        /* +56 / +48 */
} AcFileInsert;
typedef struct AcFontFixIo {                 /* sizeof 64 (x64) / 40 (x86) */
    unsigned int size;                           /* +0 / +0 */
    int scope;                                   /* +4 / +4 */
    const char16_t* shxFont;                      /* +8 / +8 */
    const char16_t* bigFont;                      /* +16 / +12 */
    const char16_t* ttFont;                       /* +24 / +16 */
    int docs;                                    /* +32 / +20 */
    int styles;                                  /* +36 / +24 */
    int failed;                                  /* +40 / +28 */
    char16_t* report;                             /* +48 / +32 */
    int reportCap;                               /* +56 / +36 */  /* FixFonts also reads an int force right after this (x64 +60, x86 +40) */
} AcFontFixIo;
typedef struct AcLayerEdit {                 /* sizeof 32 (x64) / 20 (x86) */
    unsigned int size;                           /* +0 / +0 */
    unsigned int mask;                           /* +4 / +4 */
    int color;                                   /* +8 / +8 */
    const char16_t* linetype;                     /* +16 / +12 */
    int on;                                      /* +24 / +16 */
} AcLayerEdit;
typedef struct AcOtherIn {                 /* sizeof 56 (x64) / 48 (x86) */
    const char16_t* handle;                       /* +0 / +0 */
    const char16_t* layer;                        /* +8 / +4 */
    AcBox box;                                   /* +16 / +8 */
} AcOtherIn;
typedef struct AcPlaceOrder {                 /* sizeof 64 (x64) / 56 (x86) */
    const char16_t* const* handles;               /* +0 / +0 */
    int nHandles;                                /* +8 / +4 */
    AcPt at;                                     /* +16 / +8 */
    double rotationDeg;                          /* +32 / +24 */
    int mirrored;                                /* +40 / +32 */
    AcPt srcMin;                                 /* +48 / +40 */
} AcPlaceOrder;
typedef struct AcPlotJob {                 /* sizeof 136 (x64) / 104 (x86) */
    unsigned int size;                           /* +0 / +0 */
    int kind;                                    /* +4 / +4 */
    AcBox window;                                /* +8 / +8 */
    const char16_t* layout;                       /* +48 / +48 */
    const char16_t* pageSetup;                    /* +56 / +52 */
    const char16_t* device;                       /* +64 / +56 */
    const char16_t* paper;                        /* +72 / +60 */
    int scaleMode;                               /* +80 / +64 */
    double scale;                                /* +88 / +72 */
    int autoRotate;                              /* +96 / +80 */
    int center;                                  /* +100 / +84 */
    int copies;                                  /* +104 / +88 */
    const char16_t* toFile;                       /* +112 / +92 */
    const char16_t* styleSheet;                   /* +120 / +96 */
    int lineweights;                             /* +128 / +100 */
} AcPlotJob;
typedef struct AcSegCurveIn {                 /* sizeof 40 (x64) / 24 (x86) */
    unsigned int size;                           /* +0 / +0 */
    const char16_t* handle;                       /* +8 / +4 */
    const char16_t* layer;                        /* +16 / +8 */
    const AcChainSeg* segs;                      /* +24 / +12 */
    int nSegs;                                   /* +32 / +16 */
    int closed;                                  /* +36 / +20 */
} AcSegCurveIn;
typedef struct AcTextGeomIn {                 /* sizeof 136 (x64) / 112 (x86) */
    unsigned int size;                           /* +0 / +0 */
    const char16_t* handle;                       /* +8 / +4 */
    const char16_t* layer;                        /* +16 / +8 */
    const char16_t* text;                         /* +24 / +12 */
    AcPt insert;                                 /* +32 / +16 */
    AcPt alignPt;                                /* +48 / +32 */
    double height;                               /* +64 / +48 */
    double rotationRad;                          /* +72 / +56 */
    double widthFactor;                          /* +80 / +64 */
    double obliqueRad;                           /* +88 / +72 */
    int hAlign;                                  /* +96 / +80 */
    int vAlign;                                  /* +100 / +84 */
    const char16_t* font;                         /* +104 / +88 */
    const char16_t* bigFont;                      /* +112 / +92 */
    int isTrueType;                              /* +120 / +96 */
    int bold;                                    /* +124 / +100 */
    int italic;                                  /* +128 / +104 */
    int charset;                                 /* +132 / +108 */
} AcTextGeomIn;
typedef struct AcTextIn {                 /* sizeof 64 (x64) / 56 (x86) */
    const char16_t* handle;                       /* +0 / +0 */
    const char16_t* layer;                        /* +8 / +4 */
    const char16_t* text;                         /* +16 / +8 */
    AcBox box;                                   /* +24 / +16 */
} AcTextIn;
/* sink callbacks (return value is never read by the host) */
typedef void (ACB *AcFnAddCurve)(void* self, const AcCurveIn* c);
typedef void (ACB *AcFnAddOther)(void* self, const AcOtherIn* o);
typedef void (ACB *AcFnAddText)(void* self, const AcTextIn* t);
typedef void (ACB *AcFnAddSeg)(void* self, const AcChainSeg* s);
typedef void (ACB *AcFnAddHandle)(void* self, const char16_t* handleOrName);
typedef void (ACB *AcFnAddDim)(void* self, const AcDimIn* d);
typedef void (ACB *AcFnAddCircle)(void* self, const AcCircleIn* c);
typedef void (ACB *AcFnAddTextGeom)(void* self, const AcTextGeomIn* t);
typedef void (ACB *AcFnAddName)(void* self, const char16_t* name);
typedef void (ACB *AcFnAddSegCurve)(void* self, const AcSegCurveIn* c);
typedef void (ACB *AcFnAddSkipped)(void* self);
typedef void (ACB *AcFnAddEnt)(void* self, const AcEntIn* e);
typedef void (ACB *AcFnSetPick)(void* self, const AcPt* picked);
typedef struct AcChainSink {                 /* sizeof 16 (x64) / 8 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddSeg addSeg;                           /* +8 / +4 */
} AcChainSink;
typedef struct AcCircleSink {                 /* sizeof 16 (x64) / 8 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddCircle addCircle;                     /* +8 / +4 */
} AcCircleSink;
typedef struct AcDimSink {                 /* sizeof 16 (x64) / 8 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddDim addDim;                           /* +8 / +4 */
} AcDimSink;
typedef struct AcEntSink {                 /* sizeof 24 (x64) / 12 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddEnt addEnt;                           /* +8 / +4 */
    AcFnSetPick setPick;                         /* +16 / +8 */
} AcEntSink;
typedef void (ACB *AcFnAddGroup)(void* self, const char16_t* name, const char16_t* const* handles, int n);
typedef struct AcGroupSink {                 /* sizeof 16 (x64) / 8 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddGroup addGroup;                       /* +8 / +4 */
} AcGroupSink;
typedef struct AcHandleSink {                 /* sizeof 16 (x64) / 8 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddHandle addHandle;                     /* +8 / +4 */
} AcHandleSink;
typedef struct AcNameSink {                 /* sizeof 16 (x64) / 8 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddName addName;                         /* +8 / +4 */
} AcNameSink;
typedef struct AcSegCurveSink {                 /* sizeof 24 (x64) / 12 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddSegCurve addCurve;                    /* +8 / +4 */
    AcFnAddSkipped addSkipped;                   /* +16 / +8 */
} AcSegCurveSink;
typedef struct AcSelSink {                 /* sizeof 24 (x64) / 12 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddCurve addCurve;                       /* +8 / +4 */
    AcFnAddOther addOther;                       /* +16 / +8 */
} AcSelSink;
typedef struct AcTextGeomSink {                 /* sizeof 16 (x64) / 8 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddTextGeom addText;                     /* +8 / +4 */
} AcTextGeomSink;
typedef struct AcTextSink {                 /* sizeof 16 (x64) / 8 (x86) */
    void* self;                                  /* +0 / +0 */
    AcFnAddText addText;                         /* +8 / +4 */
} AcTextSink;

typedef struct AcHostVtbl {                  /* sizeof 592 (x64) / 300 (x86) */
    unsigned int size;                       /* +0 */
    unsigned int abiVersion;                 /* +4, = 1 */
    double (ACB *Tolerance)(void* ctx);  /* +8 / +8 */
    int (ACB *GetSelection)(void* ctx, int allowPrompt, const AcSelSink* sink);  /* +16 / +12 */
    void (ACB *BeginEdit)(void* ctx);  /* +24 / +16 */
    void (ACB *EndEdit)(void* ctx, int commit);  /* +32 / +20 */
    int (ACB *PlaceCopy)(void* ctx, const AcPlaceOrder* order, const AcHandleSink* sink /* may be NULL */);  /* +40 / +24 */
    int (ACB *DrawFrame)(void* ctx, const AcBox* box, unsigned int colorref /* COLORREF 0x00BBGGRR */, double width, char16_t* handleOut, int handleCap);  /* +48 / +28 */
    int (ACB *DrawLabel)(void* ctx, const AcPt* at, double height, const char16_t* text, unsigned int colorref, char16_t* handleOut, int handleCap);  /* +56 / +32 */
    int (ACB *Erase)(void* ctx, const char16_t* const* handles, int n);  /* +64 / +36 */
    void (ACB *Select)(void* ctx, const char16_t* const* handles, int n);  /* +72 / +40 */
    void (ACB *Prompt)(void* ctx, const char16_t* msg);  /* +80 / +44 */
    void (ACB *Alert)(void* ctx, const char16_t* title, const char16_t* msg);  /* +88 / +48 */
    void* /* HWND */ (ACB *MainWindow)(void* ctx);  /* +96 / +52 */
    void (ACB *PumpMessages)(void* ctx);  /* +104 / +56 */
    int (ACB *PickChain)(void* ctx, const AcChainSink* sink, char16_t* why, int whyCap);  /* +112 / +60 */
    int (ACB *AskReal)(void* ctx, const char16_t* prompt, double def, double* out);  /* +120 / +64 */
    int (ACB *AskPoint)(void* ctx, const char16_t* prompt, AcPt* out);  /* +128 / +68 */
    int (ACB *EnsureLayer)(void* ctx, const char16_t* name, int aci);  /* +136 / +72 */
    int (ACB *DrawPolyline)(void* ctx, const AcPt* pts, const double* bulges /* NULL = all straight, else n entries */, int n, int closed, const char16_t* layer /* NULL/"" = current */, char16_t* handleOut, int cap);  /* +144 / +76 */
    int (ACB *DrawSegment)(void* ctx, const AcPt* a, const AcPt* b, const char16_t* layer, char16_t* handleOut, int cap);  /* +152 / +80 */
    int (ACB *DrawTextOn)(void* ctx, const AcPt* at, double height, const char16_t* text, const char16_t* layer, char16_t* handleOut, int cap);  /* +160 / +84 */
    int (ACB *GetDims)(void* ctx, int allowPrompt, const AcDimSink* sink);  /* +168 / +88 */
    int (ACB *GetCircles)(void* ctx, int allowPrompt, const AcCircleSink* sink);  /* +176 / +92 */
    int (ACB *SetDimText)(void* ctx, const char16_t* handle, const char16_t* text);  /* +184 / +96 */
    int (ACB *SetDimTextPos)(void* ctx, const char16_t* handle, const AcPt* at);  /* +192 / +100 */
    int (ACB *SetDimLinePos)(void* ctx, const char16_t* handle, const AcPt* at);  /* +200 / +104 */
    int (ACB *SetDimScale)(void* ctx, const char16_t* handle, double scale);  /* +208 / +108 */
    int (ACB *SetDimLinearFactor)(void* ctx, const char16_t* handle, double factor);  /* +216 / +112 */
    int (ACB *CreateDim)(void* ctx, const AcDimOrder* order, char16_t* handleOut, int handleCap);  /* +224 / +116 */
    int (ACB *CreateLeader)(void* ctx, const AcPt* pts, int nPts /* 2..256 */, const char16_t* text, double textHeight /* <=0 → 2.5 */, const char16_t* layer, char16_t* handleOut, int handleCap);  /* +232 / +120 */
    int (ACB *AskString)(void* ctx, const char16_t* prompt, const char16_t* def, char16_t* out, int cap);  /* +240 / +124 */
    int (ACB *ScaleEntities)(void* ctx, const char16_t* const* handles, int n, const AcPt* base, double factor);  /* +248 / +128 */
    double (ACB *DimStyleScale)(void* ctx);  /* +256 / +132 */
    int (ACB *SetDimStyleScale)(void* ctx, double scale);  /* +264 / +136 */
    int (ACB *SetDimLayer)(void* ctx, const char16_t* handle, const char16_t* layer);  /* +272 / +140 */
    int (ACB *GetTexts)(void* ctx, int allowPrompt, const AcTextSink* sink);  /* +280 / +144 */
    int (ACB *GetGroups)(void* ctx, int allowPrompt, const AcGroupSink* sink);  /* +288 / +148 */
    int (ACB *GetTextGeoms)(void* ctx, int allowPrompt, const AcTextGeomSink* sink);  /* +296 / +152 */
    int (ACB *GetLayerNames)(void* ctx, const AcNameSink* sink);  /* +304 / +156 */
    int (ACB *GetCurveSegs)(void* ctx, int allowPrompt, const char16_t* prompt /* "" → default */, const AcSegCurveSink* sink);  /* +312 / +160 */
    int (ACB *SetEntityLayer)(void* ctx, const char16_t* const* handles, int n, const char16_t* layer, int colorByLayer);  /* +320 / +164 */
    int (ACB *SetLayerColor)(void* ctx, const char16_t* name, int aci /* 1..255 */);  /* +328 / +168 */
    int (ACB *GetCurrentLayer)(void* ctx, char16_t* out, int cap);  /* +336 / +172 */
    int (ACB *PickEntityLayer)(void* ctx, const char16_t* prompt /* "" → 点选一个对象 */, char16_t* out, int cap);  /* +344 / +176 */
    int (ACB *GetEnts)(void* ctx, const AcEntQuery* q, const AcEntSink* sink);  /* +352 / +180 */
    int (ACB *EditEnt)(void* ctx, const AcEntEdit* e, char16_t* newHandle, int cap);  /* +360 / +184 */
    int (ACB *CreateEnt)(void* ctx, const AcEntNew* n, char16_t* handleOut, int cap);  /* +368 / +188 */
    int (ACB *BreakCurve)(void* ctx, const char16_t* handle, const AcPt* p1, const AcPt* p2, const AcPt* drop /* may be NULL */, const AcHandleSink* out /* may be NULL */);  /* +376 / +192 */
    int (ACB *SampleCurve)(void* ctx, const char16_t* handle, int mode, double step, const AcChainSink* sink);  /* +384 / +196 */
    int (ACB *AskColor)(void* ctx, int defAci, int* outAci);  /* +392 / +200 */
    int (ACB *AskKeyword)(void* ctx, const char16_t* prompt, const char16_t* keywords /* space-separated */, const char16_t* def, char16_t* out, int cap);  /* +400 / +204 */
    int (ACB *AskPointFrom)(void* ctx, const char16_t* prompt, const AcPt* base /* may be NULL */, AcPt* out);  /* +408 / +208 */
    int (ACB *FixFonts)(void* ctx, AcFontFixIo* io);  /* +416 / +212 */
    int (ACB *SplitCurveAt)(void* ctx, const char16_t* handle, const AcPt* pts /* or NULL */, const double* dists /* or NULL; wins when given */, int n, const AcHandleSink* out);  /* +424 / +216 */
    int (ACB *IntersectPts)(void* ctx, const char16_t* handle1, const char16_t* handle2, const AcChainSink* sink);  /* +432 / +220 */
    int (ACB *OffsetCurve)(void* ctx, const char16_t* handle, double dist /* > 0 */, int side, const AcPt* toward, const AcHandleSink* out);  /* +440 / +224 */
    int (ACB *ExplodeEnt)(void* ctx, const char16_t* handle, int flags, const AcHandleSink* out);  /* +448 / +228 */
    int (ACB *DissolveGroups)(void* ctx, const char16_t* const* handles, int n);  /* +456 / +232 */
    int (ACB *TransformEnts)(void* ctx, const char16_t* const* handles, int n, const double m[6] /* a, b, c, d, tx, ty */);  /* +464 / +236 */
    int (ACB *StretchEnts)(void* ctx, const char16_t* const* handles, int n, const AcPt* c1, const AcPt* c2, const AcPt* d);  /* +472 / +240 */
    int (ACB *EditLayers)(void* ctx, const char16_t* const* names, int n, const AcLayerEdit* edit);  /* +480 / +244 */
    int (ACB *ZoomTo)(void* ctx, const AcBox* box);  /* +488 / +248 */
    int (ACB *SetVarInt)(void* ctx, const char16_t* name, int value);  /* +496 / +252 */
    int (ACB *GetDocPath)(void* ctx, char16_t* out, int cap);  /* +504 / +256 */
    int (ACB *MakeBlock)(void* ctx, const AcBlockMake* req, char16_t* refOut, int refCap);  /* +512 / +260 */
    int (ACB *SetAttribs)(void* ctx, const AcAttribSet* req);  /* +520 / +264 */
    int (ACB *ExportFile)(void* ctx, const AcFileExport* req, char16_t* why, int whyCap);  /* +528 / +268 */
    int (ACB *InsertFile)(void* ctx, const AcFileInsert* req, char16_t* nameOut, int nameCap, char16_t* refOut, int refCap);  /* +536 / +272 */
    int (ACB *ScaleXY)(void* ctx, const char16_t* const* handles, int n, const AcPt* base, double sx, double sy);  /* +544 / +276 */
    int (ACB *PlotJob)(void* ctx, const AcPlotJob* job, char16_t* msg, int msgCap);  /* +552 / +280 */
    int (ACB *ListPlotNames)(void* ctx, int what, const AcHandleSink* sink /* NB: AcHandleSink, not AcNameSink */);  /* +560 / +284 */
    int (ACB *RegionOutline)(void* ctx, const char16_t* const* handles, int n, const AcChainSink* sink);  /* +568 / +288 */
    int (ACB *OpenDrawing)(void* ctx, const char16_t* path, char16_t* why, int whyCap);  /* +576 / +292 */
    int (ACB *CloseDrawing)(void* ctx);  /* +584 / +296 */
} AcHostVtbl;

/* result blocks */
typedef struct AcDimResult   { int size; int ok; int reserved[4]; char16_t msg[1024]; } AcDimResult;      /* 2072 */
typedef struct UnfoldInfoBlock { int size; int ok; int bends; int pad; double total; double ded; char16_t msg[1024]; } UnfoldInfoBlock; /* 2080: bends +8, total +16, ded +24 */
typedef struct AcNestResult  { int size; int ok; int placed; int kinds; int sheets; char16_t msg[1024]; } AcNestResult; /* 2068 */

#endif
