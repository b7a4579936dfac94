/*
 * Translates Chinese interface strings into English, Japanese or Korean according to the UI/Lang
 * value in the ini file. Index reads that setting at most once every two seconds and caches it as
 * 0 to 3. T looks a Chinese key up in Tbl and picks the column for that index, falling back to
 * English and then to the key itself. FindFile uses the same index to choose the menu file, so
 * changing the setting changes both the text and the mounted menu.
 */
using System;
using System.Collections.Generic;

namespace Acute.Panel
{
    /// <summary>界面文字：中文为键，按 ini 里的 UI/Lang 换成英/日/韩。</summary>
    internal static class L
    {
        /// <summary>
        /// The last language index computed by Index; it is meaningful only after the first read.
        /// </summary>
        private static int _cached;
        /// <summary>
        /// Environment.TickCount at the last ini read, in milliseconds.
        /// </summary>
        private static int _stamp;
        /// <summary>
        /// Without this flag, a first call made within two seconds of a TickCount near the initial
        /// stamp of zero would return 0 without reading the ini.
        /// </summary>
        private static bool _first = true;

        /// <summary>0 中文，1 英文，2 日文，3 韩文。</summary>
        public static int Index
        {
            // Computed lazily on get with no setter, so the language can change only through the
            // ini file.
            get
            {
                // TickCount counts milliseconds since system start as a signed int, so it can be
                // negative and it wraps around.
                int now = Environment.TickCount;
                // For example, a stamp of 10000 and a now of 11500 give 1500 and reuse the cache,
                // while a now of 12000 gives 2000 and rereads. A negative difference also forces a
                // reread, so a stamp that compares as later than now never freezes the cache.
                if (_first || now - _stamp >= 2000 || now - _stamp < 0)   // 两秒内不重复读 ini
                {
                    // The flag and stamp are set before the read, so if the read throws, calls
                    // within the next two seconds return the previous cached value without
                    // retrying.
                    _first = false;
                    _stamp = now;
                    // The value is trimmed and lower-cased before comparing, so " EN " selects
                    // English.
                    string lang = Ini.Get(@"C:\Acute\CAD\ini\acute.ini", "UI", "Lang", "zh").Trim().ToLowerInvariant();
                    // Only en, ja and ko are recognised; anything else, including zh or an unknown
                    // tag such as fr, maps to 0 and leaves the text in Chinese.
                    if (lang == "en") _cached = 1;
                    else if (lang == "ja") _cached = 2;
                    else if (lang == "ko") _cached = 3;
                    else _cached = 0;
                }
                // Between reads the cached value is returned unchanged, even if the ini file was
                // edited in the meantime.
                return _cached;
            }
        }

        /// <summary>
        /// Returns the translation of a Chinese key for the current index; the input string itself
        /// is the key, so callers must pass the exact Chinese text.
        /// </summary>
        public static string T(string zh)
        {
            // Index is read once, so the whole lookup uses one language even if the two-second
            // window ends during the call.
            int idx = Index;
            // Chinese mode, null input and empty input all return the argument unchanged without
            // touching the table.
            if (idx <= 0 || String.IsNullOrEmpty(zh)) return zh;
            string[] row;
            // An unlisted key, or one mapped to a null row, also comes back as the Chinese text.
            if (!Tbl.TryGetValue(zh, out row) || row == null) return zh;
            // Row columns are English, Japanese and Korean, so Index 1 to 3 maps to columns 0 to
            // 2, and a row shorter than that gives null here rather than an out-of-range error.
            // For example, 功能 with Index 3 reads column 2, 기능.
            string s = idx - 1 < row.Length ? row[idx - 1] : null;
            // For example, a row with only an English entry that is asked for Japanese falls back
            // to the English text.
            if (String.IsNullOrEmpty(s)) s = row.Length != 0 ? row[0] : null;   // 缺哪种语言就退回英文
            // If English is also missing or empty, the Chinese key is returned, so T never returns
            // null or empty for a non-empty key.
            return String.IsNullOrEmpty(s) ? zh : s;
        }

        /// <summary>
        /// Ordinal comparison means keys must match exactly, including full-width colons and
        /// parentheses and the ellipsis character. Entries with {0} and {1} keep the same
        /// placeholders in every column, so a translated string takes the same format arguments as
        /// the Chinese one.
        /// </summary>
        private static readonly Dictionary<string, string[]> Tbl = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Acute 锐角CAD插件", new[] { "Acute CAD Plug-in", "Acute CAD プラグイン", "Acute CAD 플러그인" } },
            { "功能", new[] { "Tools", "機能", "기능" } },
            { "排版", new[] { "Nesting", "ネスティング", "네스팅" } },
            { "钣金", new[] { "Sheet metal", "板金", "판금" } },
            { "尺寸标注", new[] { "Dimensions", "寸法記入", "치수 기입" } },
            { "文字", new[] { "Text", "文字", "문자" } },
            { "线工具", new[] { "Line tools", "線ツール", "선 도구" } },
            { "图层颜色", new[] { "Layers & colors", "レイヤーと色", "레이어와 색" } },
            { "系统", new[] { "System", "システム", "시스템" } },
            { "锐角智排", new[] { "Smart Nesting", "スマートネスティング", "스마트 네스팅" } },
            { "修图后锐角智排", new[] { "Smart Nesting (grouped)", "スマートネスティング（グループ単位）", "스마트 네스팅(그룹 단위)" } },
            { "报价", new[] { "Quotation", "見積", "견적" } },
            { "90°展开", new[] { "90° Unfold", "90° 展開", "90° 전개" } },
            { "折弯标注", new[] { "Bend dimension", "曲げ寸法", "굽힘 치수" } },
            { "标注对齐", new[] { "Align dimensions", "寸法を整列", "치수 정렬" } },
            { "改标注比例", new[] { "Change dim scale", "寸法尺度を変更", "치수 축척 변경" } },
            { "标注后加T", new[] { "Append T", "末尾に T を付加", "끝에 T 추가" } },
            { "标注后加TT", new[] { "Append TT", "末尾に TT を付加", "끝에 TT 추가" } },
            { "标注后加Φ", new[] { "Append Φ", "末尾に Φ を付加", "끝에 Φ 추가" } },
            { "标注前后缀", new[] { "Prefix / suffix", "接頭辞・接尾辞", "접두/접미사" } },
            { "标注调整", new[] { "Adjust dimension", "寸法を調整", "치수 조정" } },
            { "标注整理", new[] { "Tidy dimensions", "寸法を整理", "치수 정리" } },
            { "删除标注", new[] { "Delete dimensions", "寸法を削除", "치수 삭제" } },
            { "多圆孔径标注", new[] { "Multi-hole diameter", "複数円の径寸法", "다중 원 지름 치수" } },
            { "公差标注", new[] { "Tolerance dimension", "公差寸法", "공차 치수" } },
            { "外形标注", new[] { "Outline dimension", "外形寸法", "외형 치수" } },
            { "批量外形", new[] { "Batch outline", "外形寸法（一括）", "외형 일괄" } },
            { "逐点标注", new[] { "Point-by-point", "逐点寸法", "점별 치수" } },
            { "坐标标注", new[] { "Ordinate dimension", "座標寸法", "좌표 치수" } },
            { "圆孔坐标", new[] { "Hole coordinates", "円穴の座標", "원형 구멍 좌표" } },
            { "线型标注", new[] { "Linear dimension", "線形寸法", "선형 치수" } },
            { "标注所有", new[] { "Dimension all", "すべて寸法記入", "전체 치수 기입" } },
            { "刨槽标注", new[] { "Groove dimension", "溝寸法", "홈 치수" } },
            { "孔标注", new[] { "Hole dimension", "穴寸法", "구멍 치수" } },
            { "合并标注", new[] { "Merge dimensions", "寸法を結合", "치수 병합" } },
            { "断开标注", new[] { "Split dimension", "寸法を分割", "치수 분할" } },
            { "连接标注", new[] { "Join dimensions", "寸法を連結", "치수 연결" } },
            { "还原标注", new[] { "Restore dimension", "寸法を復元", "치수 복원" } },
            { "标注求和", new[] { "Sum dimensions", "寸法を合計", "치수 합계" } },
            { "调标注比", new[] { "Set dim ratio", "寸法比を調整", "치수 비율 조정" } },
            { "动态调整大小", new[] { "Dynamic resize", "動的にサイズ調整", "동적 크기 조정" } },
            { "匹配图框", new[] { "Match title block", "図枠に合わせる", "도면 틀에 맞춤" } },
            { "弧长标注", new[] { "Arc length dimension", "弧長寸法", "호 길이 치수" } },
            { "攻牙标注", new[] { "Tap dimension", "タップ寸法", "탭 치수" } },
            { "沉孔标注", new[] { "Countersink dimension", "皿穴寸法", "카운터싱크 치수" } },
            { "螺母标注", new[] { "Nut dimension", "ナット寸法", "너트 치수" } },
            { "标注1：1", new[] { "Dimension 1:1", "寸法 1：1", "치수 1:1" } },
            { "图形1：1", new[] { "Geometry 1:1", "図形 1：1", "도형 1:1" } },
            { "检查标注", new[] { "Check dimensions", "寸法をチェック", "치수 검사" } },
            { "标注比例归一", new[] { "Normalize dim scale", "寸法尺度を 1 に戻す", "치수 축척 정규화" } },
            { "炸字成线", new[] { "Explode text to lines", "文字を分解して線に", "문자를 선으로 분해" } },
            { "查找重复线", new[] { "Find duplicate lines", "重複線の検出", "중복 선 찾기" } },
            { "改字高", new[] { "Text height", "文字高さの変更", "문자 높이 변경" } },
            { "字体修复", new[] { "Fix missing fonts", "フォント修復", "글꼴 복구" } },
            { "连接线段", new[] { "Join lines", "線分を結合", "선분 결합" } },
            { "端点微联", new[] { "Micro-joint at ends", "端点マイクロジョイント", "끝점 마이크로 조인트" } },
            { "中间微联", new[] { "Micro-joint on line", "線上マイクロジョイント", "선 중간 마이크로 조인트" } },
            { "样条转多段线", new[] { "Spline to polyline", "スプラインをポリラインに", "스플라인을 폴리선으로" } },
            { "箭头", new[] { "Arrow", "矢印", "화살표" } },
            { "改颜色", new[] { "Change color", "色の変更", "색 변경" } },
            { "批量打断", new[] { "Batch break", "一括切断", "일괄 끊기" } },
            { "批量偏移", new[] { "Batch offset", "一括オフセット", "일괄 간격띄우기" } },
            { "连续倒圆角", new[] { "Repeated fillet", "連続フィレット", "연속 모깎기" } },
            { "检查闭合", new[] { "Check closure", "閉合チェック", "닫힘 검사" } },
            { "Z轴归零", new[] { "Flatten Z", "Z 座標を 0 に", "Z축 0으로" } },
            { "强制分解", new[] { "Force explode", "強制分解", "강제 분해" } },
            { "长度统计", new[] { "Length summary", "長さ集計", "길이 통계" } },
            { "中心线", new[] { "Center lines", "中心線", "중심선" } },
            { "摆正", new[] { "Straighten", "向きを整える", "바로 세우기" } },
            { "两点旋转", new[] { "Rotate by 2 points", "2 点で回転", "두 점으로 회전" } },
            { "尺寸驱动", new[] { "Dimension drive", "寸法駆動", "치수 구동" } },
            { "弧长画弧", new[] { "Arc by length", "弧長で円弧", "호 길이로 호 그리기" } },
            { "路径擦除", new[] { "Erase along path", "経路で消去", "경로로 지우기" } },
            { "圆工具", new[] { "Circle tools", "円ツール", "원 도구" } },
            { "常用", new[] { "Common", "よく使う", "자주 사용" } },
            { "文字批改", new[] { "Edit text in bulk", "文字の一括変更", "문자 일괄 수정" } },
            { "序号", new[] { "Numbering", "連番", "번호 매기기" } },
            { "按文字查找", new[] { "Find text", "文字を検索", "문자 찾기" } },
            { "快速建层", new[] { "Quick layer", "レイヤーをすばやく作成", "빠른 레이어 만들기" } },
            { "改到0层", new[] { "Move to layer 0", "0 レイヤーへ", "0 레이어로" } },
            { "图层隔离", new[] { "Isolate layers", "レイヤーを分離", "레이어 격리" } },
            { "打开全部图层", new[] { "Turn on all layers", "全レイヤーをオン", "모든 레이어 켜기" } },
            { "快速选择", new[] { "Quick select", "クイック選択", "빠른 선택" } },
            { "按类型删除", new[] { "Delete by type", "種類で削除", "유형별 삭제" } },
            { "区域内删除", new[] { "Delete inside", "領域内を削除", "영역 안 삭제" } },
            { "捕捉全开", new[] { "All object snaps on", "全スナップをオン", "모든 객체 스냅 켜기" } },
            { "打开图纸文件夹", new[] { "Open drawing folder", "図面フォルダーを開く", "도면 폴더 열기" } },
            { "开角", new[] { "Notches", "ノッチ加工", "노치 가공" } },
            { "打孔", new[] { "Holes", "穴あけ", "구멍 뚫기" } },
            { "冲孔率", new[] { "Perforation rate", "開口率", "타공률" } },
            { "方向标注", new[] { "Grain direction", "方向表示", "방향 표시" } },
            { "喷涂面", new[] { "Coated side", "塗装面", "도장면" } },
            { "材料尺寸", new[] { "Blank size", "材料寸法", "자재 치수" } },
            { "批量矩形", new[] { "Batch rectangles", "矩形を一括作成", "사각형 일괄 작성" } },
            { "切割打标层", new[] { "Cut / mark layers", "切断・マーキングレイヤー", "절단 / 마킹 레이어" } },
            { "折弯线打标", new[] { "Bend line marks", "曲げ線マーキング", "절곡선 마킹" } },
            { "标注工具", new[] { "Dimension tools", "寸法ツール", "치수 도구" } },
            { "自动尺寸", new[] { "Auto dimensions", "自動寸法", "자동 치수" } },
            { "圆弧标注", new[] { "Circle / arc dims", "円・円弧の寸法", "원 / 호 치수" } },
            { "自动角度", new[] { "Auto angles", "角度の自動記入", "자동 각도" } },
            { "面积标注", new[] { "Area labels", "面積記入", "면적 표기" } },
            { "零件", new[] { "Parts", "部品", "부품" } },
            { "选中建块", new[] { "Block from selection", "選択からブロック作成", "선택으로 블록 만들기" } },
            { "自动成块", new[] { "Auto blocks", "自動ブロック化", "자동 블록화" } },
            { "零件块", new[] { "Part blocks", "部品ブロック", "부품 블록" } },
            { "零件信息", new[] { "Part info", "部品情報", "부품 정보" } },
            { "材质库", new[] { "Materials", "材質ライブラリ", "재질 라이브러리" } },
            { "零件分类", new[] { "Sort parts", "部品の分類", "부품 분류" } },
            { "零件导出", new[] { "Export parts", "部品の書き出し", "부품 내보내기" } },
            { "零件列表", new[] { "Part list", "部品一覧", "부품 목록" } },
            { "零件库", new[] { "Part library", "部品ライブラリ", "부품 라이브러리" } },
            { "区域填充", new[] { "Fill region", "領域に配置", "영역 채우기" } },
            { "区域编号", new[] { "Number regions", "領域に番号", "영역 번호" } },
            { "批量旋转", new[] { "Batch rotate", "一括回転", "일괄 회전" } },
            { "自动微连", new[] { "Auto micro-joints", "自動マイクロジョイント", "자동 마이크로 조인트" } },
            { "延伸到线", new[] { "Extend to line", "線まで延長", "선까지 연장" } },
            { "智能阵列", new[] { "Smart array", "スマート配列", "스마트 배열" } },
            { "XY缩放", new[] { "XY scale", "XY 尺度変更", "XY 축척" } },
            { "只留外轮廓", new[] { "Keep outer contour", "外形線だけ残す", "외곽선만 남기기" } },
            { "批量打印", new[] { "Batch plot", "一括印刷", "일괄 플롯" } },
            { "批量PDF", new[] { "Batch PDF", "一括PDF", "일괄 PDF" } },
            { "合并图纸", new[] { "Merge drawings", "図面の結合", "도면 병합" } },
            { "定制", new[] { "Custom", "カスタム", "맞춤" } },
            { "管道加热器", new[] { "Pipe heater", "パイプヒーター", "파이프 히터" } },
            { "定制套料", new[] { "Custom nesting", "カスタム板取り", "맞춤 네스팅" } },
            { "搜索功能…", new[] { "Search functions…", "機能を検索…", "기능 검색…" } },
            { "没有找到匹配的功能", new[] { "No matching function", "一致する機能がありません", "일치하는 기능이 없습니다" } },
            { "颜色(R,G,B 或 pick)", new[] { "Color (R,G,B or pick)", "色（R,G,B または pick）", "색(R,G,B 또는 pick)" } },
            { "颜色要写成 R,G,B(如 255,0,0)或 pick。", new[] { "Write the color as R,G,B (e.g. 255,0,0) or pick.", "色は R,G,B（例 255,0,0）または pick で指定してください。", "색은 R,G,B(예: 255,0,0) 또는 pick으로 입력하세요." } },
            { "选择要改成这个颜色的对象", new[] { "Select objects to change to this color", "この色に変更するオブジェクトを選択", "이 색으로 바꿀 객체 선택" } },
            { "改颜色：{0} 个对象改成 {1}。", new[] { "Color: {0} object(s) changed to {1}.", "色変更：{0} 個のオブジェクトを {1} にしました。", "색 변경: 객체 {0}개를 {1}(으)로 바꿨습니다." } },
            { "有 {0} 个在锁定图层上，没改。", new[] { " {0} on locked layers were skipped.", " ロックされた画層上の {0} 個は変更しませんでした。", " 잠긴 레이어의 {0}개는 바꾸지 않았습니다." } },
            { "授权", new[] { "Licence", "ライセンス", "라이선스" } },
            { "诊断", new[] { "Diagnostics", "診断", "진단" } },
        };
    }
}
