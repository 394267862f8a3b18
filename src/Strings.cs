/*
 * Holds the interface text as one static lookup table: each key is a complete Lithuanian interface
 * string, and its value is the English text to show in its place. Keys keep their composite-format
 * placeholders such as {0:N0}, their typographic quotation marks, and any leading spaces or
 * newlines, so a key matches only text that is identical character for character. One entry,
 * "{0:N0} items", maps to itself. The table is built once, on first use of the class, and its
 * entries do not depend on any other type.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace PhotoManage;

/// <summary>
/// The interface text: English translations keyed by the Lithuanian text in full.
/// </summary>
public static class Strings
{
    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so "Nuotraukos" and "NUOTRAUKOS"
    /// are different keys. The indexer-style initializer overwrites on a duplicate key and does not
    /// throw, so a repeated key silently keeps only its last value. Each value must keep its key's
    /// placeholders, because it may be formatted with the same arguments. For example, with 3 and
    /// 10, "{0:N0} of {1:N0}" gives "3 of 10", but a value that refers to {2} when only two
    /// arguments are passed makes string.Format throw. Fragments such as " (failo data)" keep their
    /// leading space because they are joined onto other text. The field is readonly, but the
    /// dictionary's contents can still change at run time.
    /// </summary>
    public static readonly Dictionary<string, string> En = new()
    {
        // Navigation tree
        ["BIBLIOTEKA"] = "LIBRARY",
        ["Visos nuotraukos"] = "All photos",
        ["Nuotraukos"] = "Photos",
        ["Vaizdo įrašai"] = "Videos",
        ["Vaizdo įrašas"] = "Video",
        ["RAW nuotraukos"] = "RAW photos",
        ["Ekrano kopijos"] = "Screenshots",
        ["Tik internete"] = "Online-only",
        ["Be fotografavimo datos"] = "No date taken",
        ["TVARKYMAS"] = "CLEAN UP",
        ["Tikslūs dublikatai"] = "Exact duplicates",
        ["Panašios nuotraukos"] = "Similar photos",
        ["PAGAL DATĄ"] = "BY DATE",
        ["APLANKAI"] = "FOLDERS",
        ["FOTOAPARATAI"] = "CAMERAS",
        ["Rodyti naršyklėje"] = "Show in File Explorer",
        ["Pašalinti aplanką iš bibliotekos"] = "Remove folder from library",
        ["Nuotraukų tvarkyklė · UAB IT Soldedex"] = "Photo manager · UAB IT Soldedex",

        // Toolbar
        ["Pridėti aplanką"] = "Add folder",
        ["Pridėti nuotraukų aplankus į biblioteką"] = "Add photo folders to the library",
        ["Pridėti nuotraukų aplankus"] = "Add photo folders",
        ["Tamsi / šviesi tema"] = "Dark / light theme",
        ["Ieškoti naujų, pakeistų ir pašalintų failų (F5)"] = "Look for new, changed and removed files (F5)",
        ["Nustatymai: AI turinio paieška ir kita"] = "Settings: AI content search and more",

        // Find bar
        ["Paieška pagal pavadinimą, aplanką ar datą (Ctrl+F)"] = "Search by name, folder or date (Ctrl+F)",
        ["Aprašykite, kas nuotraukoje: „automobilis prie namo“, „dokumentas“…"] = "Describe the photo: \"car by the house\", \"document\"…",
        ["Paieška pagal turinį (AI): aprašykite, kas nuotraukoje"] = "Content search (AI): describe what is in the photo",
        ["Grupuoti:"] = "Group:",
        ["Mėnuo"] = "Month",
        ["Diena"] = "Day",
        ["Metai"] = "Year",
        ["Aplankas"] = "Folder",
        ["Be grupių"] = "No groups",
        ["Grupuoti pagal fotografavimo mėnesį"] = "Group by the month taken",
        ["Grupuoti pagal fotografavimo dieną"] = "Group by the day taken",
        ["Grupuoti pagal fotografavimo metus"] = "Group by the year taken",
        ["Grupuoti pagal aplanką"] = "Group by folder",
        ["Vienas ištisinis sąrašas"] = "One continuous list",
        ["Rikiavimas"] = "Sort",
        ["Naujausios viršuje"] = "Newest first",
        ["Seniausios viršuje"] = "Oldest first",
        ["Pagal pavadinimą"] = "By name",
        ["Didžiausios viršuje"] = "Largest first",
        ["Rodyti failų pavadinimus po miniatiūromis"] = "Show file names under the thumbnails",
        ["Miniatiūrų dydis"] = "Thumbnail size",
        ["Pažymėti perteklines kopijas"] = "Select extra copies",
        ["Kiekviename rinkinyje palieka geriausią kopiją (didžiausią, tada trumpiausią kelią) ir pažymi kitas"] =
            "In every set, keeps the best copy (the largest, then the shortest path) and selects the others",
        ["Pažymėti visus"] = "Select all",

        // Status and content text
        ["{0:N0} vnt."] = "{0:N0} items",
        ["{0:N0} items"] = "{0:N0} items",
        ["Rinkinys "] = "Set ",
        ["Pagal turinį: „{0}“"] = "By content: \"{0}\"",
        ["Rasta pagal turinį: {0:N0} iš {1:N0} · geriausiai atitinkančios viršuje"] = "Found by content: {0:N0} of {1:N0} · best matches first",
        ["Rasta {0:N0} iš {1:N0} · {2}"] = "Found {0:N0} of {1:N0} · {2}",
        ["Elementai: {0:N0} · {1}"] = "Items: {0:N0} · {1}",
        ["Rinkiniai: {0:N0} · failai: {1:N0} · galima atlaisvinti {2}"] = "Sets: {0:N0} · files: {1:N0} · {2} can be freed",

        // Content placeholders
        ["Nieko nerasta"] = "Nothing found",
        ["Dublikatų nerasta"] = "No duplicates found",
        ["Skenuojama…"] = "Scanning…",
        ["Čia nieko nėra"] = "Nothing here",
        ["Ieškoma dublikatų…"] = "Looking for duplicates…",
        ["Įkeliama…"] = "Loading…",
        ["Nepavyko įkelti: "] = "Could not load: ",
        ["Ieškoma pagal turinį…"] = "Searching by content…",
        ["Paieška pagal turinį nepavyko: "] = "Content search failed: ",
        ["Pridėkite nuotraukų aplankus"] = "Add your photo folders",
        ["BELSAVEL Photo suindeksuoja pridėtus aplankus, sugrupuoja nuotraukas pagal fotografavimo datą ir randa dublikatus. Tik internete esančios OneDrive nuotraukos neatsisiunčiamos."] =
            "BELSAVEL Photo indexes the folders you add, groups your photos by date taken and finds duplicates. Online-only OneDrive photos are not downloaded.",

        // Detail panel
        ["Tik internete (OneDrive), neatsisiųsta"] = "Online-only (OneDrive), not downloaded",
        [" (iš failo pavadinimo)"] = " (from the file name)",
        [" (failo data)"] = " (file date)",
        [" · tik internete"] = " · online-only",
        ["Paruoštas atnaujinimas v{0}"] = "Update v{0} is ready",
        ["Perkrauti"] = "Restart",
        ["Įdiegti atnaujinimą ir paleisti programą iš naujo"] = "Install the update and restart the app",

        // Selection bar
        ["Pažymėta: {0:N0} · {1}"] = "Selected: {0:N0} · {1}",
        [" · iš jų tik internete: {0:N0}"] = " · online-only: {0:N0}",
        ["Atidaryti"] = "Open",
        ["Atidaryti numatytąja programa"] = "Open with the default app",
        ["Rodyti failų naršyklėje"] = "Show in File Explorer",
        ["Kopijuoti kelią"] = "Copy path",
        ["Perkelti į aplanką…"] = "Move to folder…",
        ["Perkelti pažymėtus failus į kitą aplanką"] = "Move the selected files to another folder",
        ["Ištrinti (į šiukšlinę)"] = "Delete (Recycle Bin)",
        ["Ištrinti"] = "Delete",
        ["Perkelti į šiukšlinę (Del)"] = "Move to the Recycle Bin (Del)",
        ["Atžymėti (Esc)"] = "Clear selection (Esc)",

        // Message boxes
        ["Perkelti „{0}“ į šiukšlinę?"] = "Move \"{0}\" to the Recycle Bin?",
        ["Perkelti į šiukšlinę failų: {0:N0}?"] = "Move {0:N0} files to the Recycle Bin?",
        ["\n\nDėmesio: rinkinių, kuriuose pažymėtos visos kopijos: {0:N0}. Tų nuotraukų neliktų nė vienos kopijos."] =
            "\n\nWarning: every copy is selected in {0:N0} set(s). No copy of those photos would remain.",
        ["\n\nOneDrive failai bus pašalinti ir iš OneDrive (pateks į OneDrive šiukšlinę)."] =
            "\n\nOneDrive files are removed from OneDrive too (they go to the OneDrive recycle bin).",
        ["Neištrinta failų: {0:N0}."] = "{0:N0} file(s) were not deleted.",
        ["Perkelti"] = "Move",
        ["Perkeliama {0:N0} iš {1:N0}…"] = "Moving {0:N0} of {1:N0}…",
        ["Aplanko „{0}“ bibliotekoje dar nėra. Pridėti, kad perkeltos nuotraukos liktų matomos?"] =
            "\"{0}\" is not in your library yet. Add it, so the moved photos stay visible?",
        ["Perkelta: {0:N0}, nepavyko: {1:N0}\n\n"] = "{0:N0} moved, {1:N0} failed:\n\n",
        ["Perkelta failų: {0:N0} → {1}"] = "Moved {0:N0} file(s) → {1}",
        ["Šis aplankas jau yra bibliotekoje."] = "That folder is already in the library.",
        ["Pašalinti aplanką"] = "Remove folder",
        ["Pašalinti „{0}“ iš bibliotekos?\n\nFailai lieka savo vietoje; pašalinamas tik indeksas ir miniatiūrų podėlis."] =
            "Remove \"{0}\" from the library?\n\nThe files stay where they are; only the index and the cached thumbnails are removed.",

        // Move files
        ["Perkelti nuotraukas"] = "Move photos",
        ["Perkelti failų: {0:N0}"] = "Move {0:N0} file(s)",
        ["Paskirties aplankas"] = "Destination folder",
        ["Naršyti…"] = "Browse…",
        ["Perkelti į aplanką"] = "Move to folder",
        ["Suskirstyti į poaplankius pagal fotografavimo datą"] = "Sort into subfolders by date taken",
        ["Be poaplankių: tiesiai į paskirties aplanką"] = "No subfolders: straight into the destination",
        ["Metai  (2019)"] = "Year  (2019)",
        ["Metai ir mėnuo  (2019\\2019-05)"] = "Year and month  (2019\\2019-05)",
        ["Metai, mėnuo ir diena  (2019\\2019-05\\2019-05-04)"] = "Year, month and day  (2019\\2019-05\\2019-05-04)",
        ["Pavyzdys: "] = "Example: ",
        ["Tik internete esantys failai ({0:N0}, {1}) išeina iš savo OneDrive aplanko, todėl OneDrive juos pirma atsisiųs. Pasirinkite paskirtį tame pačiame OneDrive aplanke, ir failai bus perkelti be atsisiuntimo."] =
            "{0:N0} online-only file(s) ({1}) leave their OneDrive folder with this move, so OneDrive downloads them first. Pick a destination inside the same OneDrive folder to move them without downloading.",
        ["Atšaukti"] = "Cancel",

        // Thumbnail queue text
        ["Skaitomos nuotraukų datos: liko {0:N0} · miniatiūros: liko {1:N0}"] = "Reading photo dates: {0:N0} left · thumbnails: {1:N0} left",
        ["Kuriamos miniatiūros: liko {0:N0}"] = "Building thumbnails: {0:N0} left",

        // Scan progress text
        ["Aplankas nepasiekiamas, praleistas: {0}"] = "Folder not available, skipped: {0}",
        ["Skenuojama {0}: failai {1:N0}"] = "Scanning {0}: {1:N0} files",
        ["Nuskenuota {0}: failai {1:N0}, nauji {2:N0}, pašalinti {3:N0}"] = "Scanned {0}: {1:N0} files, {2:N0} new, {3:N0} removed",
        ["Lyginami failai: {0:N0}"] = "Comparing files: {0:N0}",
        ["Lyginami vaizdai: {0} iš 10"] = "Comparing pictures: {0} of 10",
        ["Ruošiami palyginimo duomenys: {0:N0}"] = "Preparing comparison data: {0:N0}",

        // Content search and settings text
        ["AI analizė: liko {0:N0}"] = "AI analysis: {0:N0} left",
        ["Nustatymai"] = "Settings",
        ["Uždaryti"] = "Close",
        ["Kalba"] = "Language",
        ["Programos sąsajos kalba. Pakeitus programa paleidžiama iš naujo."] = "The interface language. The app restarts when you change it.",
        ["Kalba bus pakeista paleidus programą iš naujo. Paleisti iš naujo dabar?"] = "The language changes when the app restarts. Restart now?",
        ["AI turinio paieška"] = "AI content search",
        ["Ieškokite nuotraukų pagal tai, kas jose matyti, savais žodžiais: „automobilis prie namo“, „vaikai paplūdimyje“, „dokumentas“. Supranta lietuviškai ir dar apie 50 kalbų. Modelis veikia jūsų kompiuteryje: nuotraukos niekur nesiunčiamos, o analizei naudojamos jau sukurtos miniatiūros, todėl OneDrive failai neatsisiunčiami."] =
            "Find photos by what is in them, in your own words: \"car by the house\", \"children on the beach\", \"document\". Understands English, Lithuanian and about 50 other languages. The model runs on your computer: no photo is sent anywhere, and the analysis uses the thumbnails already made, so OneDrive files are not downloaded.",
        ["Atsisiųsti modelį (≈{0})"] = "Download the model (≈{0})",
        ["Pašalinti modelį"] = "Remove the model",
        ["Ištrina modelio failus iš šio kompiuterio. Jau atlikta analizė išsaugoma."] = "Deletes the model files from this computer. The analysis already done is kept.",
        ["Modeliai: sentence-transformers/clip-ViT-B-32-multilingual-v1 (Apache-2.0) ir OpenAI CLIP ViT-B/32 (MIT), atsisiunčiami iš huggingface.co."] =
            "Models: sentence-transformers/clip-ViT-B-32-multilingual-v1 (Apache-2.0) and OpenAI CLIP ViT-B/32 (MIT), downloaded from huggingface.co.",
        ["NEĮDIEGTA"] = "NOT INSTALLED",
        ["KLAIDA"] = "ERROR",
        ["ANALIZUOJAMA"] = "ANALYSING",
        ["PARUOŠTA"] = "READY",
        ["SIUNČIAMA"] = "DOWNLOADING",
        ["Modelis dar neatsisiųstas. Atsisiuntus, programa fone išanalizuos visas nuotraukas."] =
            "The model is not downloaded yet. Once it is, the app analyses all photos in the background.",
        ["Modelis atsisiųstas, bet nepasileido. Pašalinkite jį ir atsisiųskite iš naujo."] =
            "The model is downloaded but did not start. Remove it and download it again.",
        ["Išanalizuota {0:N0} iš {1:N0} nuotraukų. Paieška jau veikia su tuo, kas išanalizuota."] =
            "{0:N0} of {1:N0} photos analysed. Search already works on what is done.",
        ["Išanalizuotos visos {0:N0} nuotraukos. Paieškos laukelyje įjunkite AI mygtuką."] =
            "All {0:N0} photos analysed. Turn on the AI button in the search box.",
        ["Atsisiunčiama: {0} iš {1}"] = "Downloading: {0} of {1}",
        ["Paleidžiamas modelis…"] = "Starting the model…",
        ["Nepavyko atsisiųsti modelio: "] = "Could not download the model: ",
        ["Pašalinti AI modelį ({0}) iš šio kompiuterio?\n\nJau atlikta analizė išsaugoma: atsisiuntus modelį vėl, nuotraukų iš naujo analizuoti nereikės."] =
            "Remove the AI model ({0}) from this computer?\n\nThe analysis already done is kept: if you download the model again, the photos do not need analysing again.",
        ["{0}: kontrolinė suma nesutampa"] = "{0}: checksum does not match",
        ["Indeksas ir miniatiūros: "] = "Index and thumbnails: ",
    };
}
