/*
 * Parses 3DS ROM images in NCSD, bare NCCH and CIA layouts to get the title ID, product code and
 * whether the executable content is decrypted, and uses the result to find and accept the right
 * ROM for each game. TryRead3dsRomInfo is the only parser. The Verify methods add title-ID and
 * decryption checks on top of it, and the Find methods run those checks over a fixed list of
 * folders. ApplyEnv turns launcher settings into environment variables, and
 * StartMonitoredGameProcess starts the game, logs its stderr and reports the exit back on the UI
 * thread. LaunchChronoStones chains all of these, and the shared runningGameCount blocks a second
 * launch while one is counted as running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Diagnostics;

partial class IE3V2Launcher : Form
{
    /// <summary>
    /// A true return does not mean the ROM is usable. For an encrypted CIA, or a CIA whose content
    /// 0 lacks the NCCH magic, it returns true with the TMD title ID, an empty product code and
    /// isDecrypted false. Callers must therefore check isDecrypted after checking the ID.
    /// </summary>
    bool TryRead3dsRomInfo(string path, out ulong foundTid, out string productCode, out bool isDecrypted, out string formatError)
    {
        // The outputs are reset first, so most false returns leave them at these defaults. The
        // update and DLC rejections are the exception: they return after foundTid already holds
        // the TMD value.
        foundTid = 0UL;
        productCode = "";
        isDecrypted = false;
        formatError = null;

        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            formatError = "Fichier ROM introuvable.";
            return false;
        }

        try
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // 0x200 is one media unit and the size of an NCCH header. A shorter file cannot
                // hold the magic at 0x100.
                if (fs.Length < 0x200)
                {
                    formatError = "Fichier trop petit pour être une ROM 3DS valide.";
                    return false;
                }

                // 0x2020 bytes covers a full CIA header, including the content-presence bitmap
                // that starts at 0x20. For smaller files the read below is capped at fs.Length.
                byte[] header = new byte[0x2020]; // On lit 8224 octets (header CIA)
                // A single Read may return fewer bytes than requested. Only 0x200 is required
                // here; the CIA branch checks separately for the full 0x2020.
                int read = fs.Read(header, 0, (int)Math.Min(header.Length, fs.Length));
                if (read < 0x200)
                {
                    formatError = "Impossible de lire l'en-tête de la ROM.";
                    return false;
                }

                // NCSD cartridge images and bare NCCH files both carry their magic at 0x100. A CIA
                // has none there, so it falls through to the header-size test.
                string magic256 = Encoding.ASCII.GetString(header, 0x100, 4);
                byte[] ncchHeader = null;
                long ncchOffset = 0;

                if (magic256 == "NCSD")
                {
                    // Fichier de cartouche .3ds
                    uint p0Offset = BitConverter.ToUInt32(header, 0x120);
                    // Partition offsets are stored in 0x200-byte media units, so a stored 0x4000
                    // means byte 0x800000. A value of 0 gives 0, which the check rejects because
                    // it would point back at the NCSD header itself.
                    long p0Abs = (long)p0Offset * 0x200;
                    if (p0Abs < 0x200 || p0Abs + 0x200 > fs.Length)
                    {
                        formatError = "En-tête NCSD invalide (partition 0 hors limites).";
                        return false;
                    }

                    ncchOffset = p0Abs;
                    fs.Seek(p0Abs, SeekOrigin.Begin);
                    ncchHeader = new byte[0x200];
                    if (fs.Read(ncchHeader, 0, 0x200) < 0x200 || Encoding.ASCII.GetString(ncchHeader, 0x100, 4) != "NCCH")
                    {
                        formatError = "Partition NCCH introuvable dans la ROM .3ds.";
                        return false;
                    }
                }
                else if (magic256 == "NCCH")
                {
                    // Un fichier .cxi ou .cci extrait/renommé
                    ncchHeader = header;
                    // The header buffer already holds the NCCH header, and later offsets are
                    // relative to the file start.
                    ncchOffset = 0;
                }
                else
                {
                    // Vérifier si c'est un fichier .cia (CIA archive)
                    uint headerSize = BitConverter.ToUInt32(header, 0x00);
                    // A CIA starts with its own header size, 0x2020. Requiring the full read
                    // guarantees the presence bitmap used below is inside the buffer.
                    if (read >= 0x2020 && headerSize == 0x2020)
                    {
                        long certSize = BitConverter.ToUInt32(header, 0x08);
                        long tikSize = BitConverter.ToUInt32(header, 0x0C);
                        long tmdSize = BitConverter.ToUInt32(header, 0x10);

                        // The CIA sections follow one another in order: header, certificate chain,
                        // ticket, TMD, then contents. Each section starts at the Align64 of the
                        // previous end.
                        long tmdOffset = Align64(Align64(Align64(0x2020L) + certSize) + tikSize);
                        long contentsOffset = Align64(tmdOffset + tmdSize);

                        // The bounds cap the allocation at 0x100000 bytes and ensure the whole TMD
                        // lies inside the file before any buffer is created.
                        if (tmdSize < 0x200 || tmdSize > 0x00100000 || tmdOffset + tmdSize > fs.Length)
                        {
                            formatError = "Archive .cia invalide ou tronquée.";
                            return false;
                        }

                        fs.Seek(tmdOffset, SeekOrigin.Begin);
                        byte[] tmd = new byte[(int)tmdSize];
                        if (fs.Read(tmd, 0, tmd.Length) < tmd.Length)
                        {
                            formatError = "Impossible de lire les métadonnées TMD du fichier .cia.";
                            return false;
                        }

                        // TMD fields are big-endian, unlike the NCSD and NCCH fields read with
                        // BitConverter. The low 16 bits of the signature type fix where the header
                        // begins: types 0 and 3 give 0x240, types 1 and 4 give 0x140, and types 2
                        // and 5 give 0x80.
                        uint tmdSignatureType = ReadU32BE(tmd, 0x00) & 0xFFFFu;
                        int tmdHeaderOffset;
                        if (tmdSignatureType == 0 || tmdSignatureType == 3) tmdHeaderOffset = 0x240;
                        else if (tmdSignatureType == 1 || tmdSignatureType == 4) tmdHeaderOffset = 0x140;
                        else if (tmdSignatureType == 2 || tmdSignatureType == 5) tmdHeaderOffset = 0x80;
                        else
                        {
                            formatError = "Signature TMD .cia non reconnue.";
                            return false;
                        }

                        // The 0xC4-byte header plus the 0x900 bytes of content info records must
                        // both fit, because the chunk records start right after them.
                        if (tmdHeaderOffset + 0xC4 + 0x900 > tmd.Length)
                        {
                            formatError = "En-tête TMD .cia incomplet.";
                            return false;
                        }

                        // The upper 32 bits of the title ID hold the category tested next.
                        foundTid = ReadU64BE(tmd, tmdHeaderOffset + 0x4C);
                        uint tidHigh = (uint)(foundTid >> 32);
                        // 3DS title category (high 32 bits) :
                        //   0x0004000E = Update
                        //   0x0004008C = DLC
                        //   0x00040000 = Application (jeu de base)
                        if (tidHigh == 0x0004000Eu)
                        {
                            formatError = "Ce fichier .cia est une MISE À JOUR (Update), pas le jeu complet !";
                            return false;
                        }
                        if (tidHigh == 0x0004008Cu)
                        {
                            formatError = "Ce fichier .cia est un DLC, pas le jeu complet !";
                            return false;
                        }

                        // Each chunk record is 0x30 bytes, and chunkBase points at the first one.
                        int contentCount = ReadU16BE(tmd, tmdHeaderOffset + 0x9E);
                        int chunkBase = tmdHeaderOffset + 0xC4 + 0x900;
                        long cursor = contentsOffset;

                        long foundNcchAbs = -1;
                        bool foundEncrypted = false;

                        for (int ci = 0; ci < contentCount; ci++)
                        {
                            int chunkOff = chunkBase + ci * 0x30;
                            // A record that would run past the buffer ends the scan instead of
                            // failing. If content 0 was not reached, the not-found check below
                            // reports it.
                            if (chunkOff + 0x10 > tmd.Length) break;

                            ushort contentIndex = ReadU16BE(tmd, chunkOff + 0x04);
                            ushort flags = ReadU16BE(tmd, chunkOff + 0x06);
                            long size = (long)ReadU64BE(tmd, chunkOff + 0x08);

                            // The bitmap is read most significant bit first: index 0 is byte 0x20
                            // with mask 0x80, and index 9 is byte 0x21 with mask 0x40. Absent
                            // contents take no space in the file, so the cursor only moves for
                            // present ones.
                            int bitIndex = 0x20 + (contentIndex / 8);
                            bool exists = bitIndex < 0x2020 ? (header[bitIndex] & (0x80 >> (contentIndex % 8))) != 0 : false;

                            if (exists)
                            {
                                // The size is compared against fs.Length - cursor rather than
                                // adding cursor + size, so a huge size cannot overflow the
                                // comparison.
                                if (size < 0 || cursor < 0 || size > fs.Length - cursor)
                                {
                                    formatError = "Archive .cia corrompue ou incomplète.";
                                    return false;
                                }

                                // Content index 0 is the executable, and bit 0 of its flags marks
                                // it as encrypted. The loop stops there because the later contents
                                // are not needed.
                                if (contentIndex == 0)
                                {
                                    foundNcchAbs = cursor;
                                    foundEncrypted = (flags & 0x1) != 0;
                                    break;
                                }

                                cursor = Align64(cursor + size);
                            }
                        }

                        if (foundNcchAbs < 0 || foundNcchAbs + 0x200 > fs.Length)
                        {
                            formatError = "Partition exécutable introuvable dans le fichier .cia.";
                            return false;
                        }

                        // The outer header of encrypted content is not parsed. Returning true lets
                        // the Verify methods report the ROM as encrypted instead of unreadable.
                        if (foundEncrypted)
                        {
                            isDecrypted = false;
                            return true;
                        }

                        ncchOffset = foundNcchAbs;
                        fs.Seek(foundNcchAbs, SeekOrigin.Begin);
                        ncchHeader = new byte[0x200];
                        // Content 0 without the NCCH magic gets the same treatment: success with
                        // the TMD title ID and not decrypted.
                        if (fs.Read(ncchHeader, 0, 0x200) < 0x200 || Encoding.ASCII.GetString(ncchHeader, 0x100, 4) != "NCCH")
                        {
                            isDecrypted = false;
                            return true;
                        }
                    }
                    else
                    {
                        formatError = "Format non reconnu (attendu : ROM 3DS .3ds, .cci, .cxi ou .cia déchiffrée).";
                        return false;
                    }
                }

                // Title ID depuis l'en-tête NCCH
                ulong programId = BitConverter.ToUInt64(ncchHeader, 0x118);
                // The program ID at 0x118 is used when it is nonzero; otherwise the partition ID
                // at 0x108 is used.
                foundTid = (programId != 0) ? programId : BitConverter.ToUInt64(ncchHeader, 0x108);
                // The product code is 16 ASCII bytes padded with NULs, which are trimmed.
                productCode = Encoding.ASCII.GetString(ncchHeader, 0x150, 0x10).TrimEnd('\0');

                // Détection chiffrement depuis flag NCCH + vérification ExeFS
                isDecrypted = (ncchHeader[0x18F] & 0x04) != 0;
                
                // Si le flag est ambigu, vérifier si un ExeFS déchiffré est présent
                if (!isDecrypted && ncchHeader[0x18B] == 0)
                {
                    uint exeFsOffsetMedia = BitConverter.ToUInt32(ncchHeader, 0x1B0);
                    long exeFsAbs = ncchOffset + ((long)exeFsOffsetMedia * 0x200);
                    if (exeFsOffsetMedia != 0 && exeFsAbs >= 0 && exeFsAbs + 4 <= fs.Length)
                    {
                        fs.Seek(exeFsAbs, SeekOrigin.Begin);
                        byte[] fileHeader = new byte[4];
                        if (fs.Read(fileHeader, 0, 4) == 4 && fileHeader[0] == 'I' && fileHeader[1] == 'V' && fileHeader[2] == 'F' && fileHeader[3] == 'C')
                        {
                            isDecrypted = true;
                        }
                    }
                }

                return true;
            }
        }
        catch (Exception ex)
        {
            // Any I/O or parsing exception becomes a false return with the message. Outputs set
            // before the exception keep their values.
            formatError = "Erreur lors de la lecture de la ROM : " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns 0 on any failure, so a zero result cannot be told apart from a header that really
    /// holds 0. It also returns the ID of encrypted ROMs.
    /// </summary>
    ulong TryRead3dsTitleId(string path)
    {
        ulong foundTid;
        string productCode;
        bool isDecrypted;
        string formatError;
        if (TryRead3dsRomInfo(path, out foundTid, out productCode, out isDecrypted, out formatError))
            return foundTid;
        return 0;
    }

    /// <summary>
    /// The order of checks decides which message the user sees: parse error first, then the other
    /// game's IDs, then a wrong title, then encryption.
    /// </summary>
    bool VerifyIe3Rom(string path, out string errorMsg)
    {
        ulong foundTid;
        string productCode;
        bool isDecrypted;
        if (!TryRead3dsRomInfo(path, out foundTid, out productCode, out isDecrypted, out errorMsg))
            return false;
        // Both of the other game's IDs are caught before the generic mismatch, so the user gets a
        // message naming that game.
        if (foundTid == CS_EXPECTED_TITLE_ID
            || foundTid == 0x0004000000136E00UL) // Chrono Stones Brasier
        {
            errorMsg = "Ce fichier est une ROM Inazuma Eleven GO Chrono Stones, pas Inazuma Eleven 3 !";
            return false;
        }
        if (foundTid != IE3_EXPECTED_TITLE_ID)
        {
            // Identifier precisement la sortie trouvee pour un message d'erreur utile.
            string region = "";
            // These four IDs are the ones the message below identifies as other editions, which
            // earns them a hint about which edition is needed.
            if (foundTid == 0x00040000000DC300UL || foundTid == 0x00040000000DC400UL
                || foundTid == 0x00040000000F7D00UL || foundTid == 0x00040000000F7E00UL)
                region = "\n(Vous avez sélectionné Feu Explosif ou Foudre Céleste — il faut la version « Les Ogres attaquent ! » EUR.)";
            errorMsg = "Mauvais jeu ou mauvaise région détectée !\n"
                     + "Attendu : 00040000000F7F00 (Inazuma Eleven 3 : Les Ogres attaquent ! EUR)\n"
                     + "Trouvé  : " + foundTid.ToString("X16") + (string.IsNullOrEmpty(productCode) ? "" : " (" + productCode + ")")
                     + region;
            return false;
        }
        if (!isDecrypted)
        {
            errorMsg = "La ROM Inazuma Eleven 3 (00040000000F7F00) est CHIFFRÉE !\nIl faut une ROM DÉCHIFFRÉE (.3ds ou .cia NoCrypto) pour lancer le jeu.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns customIe3RomPath only if it still verifies. Otherwise it scans the game ROM folder,
    /// the game folder, then the launcher ROM folder and launcher folder, taking extensions in the
    /// order .3ds, .cci, .cxi, .cia. The first file that verifies wins, and null means none did.
    /// Every candidate is opened and parsed.
    /// </summary>
    string FindRomPath()
    {
        string msg;
        if (!string.IsNullOrEmpty(customIe3RomPath) && File.Exists(customIe3RomPath) && VerifyIe3Rom(customIe3RomPath, out msg)) return customIe3RomPath;
        string gameDir = GetIe3Dir();
        string[] dirs = { Path.Combine(gameDir, "ROM"), gameDir, Path.Combine(baseDir, "ROM"), baseDir };
        foreach (string dir in dirs)
        {
            if (!Directory.Exists(dir)) continue;
            string[] files = Directory.GetFiles(dir, "*.3ds").Concat(Directory.GetFiles(dir, "*.cci")).Concat(Directory.GetFiles(dir, "*.cxi")).Concat(Directory.GetFiles(dir, "*.cia")).ToArray();
            foreach (string f in files) if (VerifyIe3Rom(f, out msg)) return f;
        }
        return null;
    }

    string DifficultyEnv()
    {
        // 1 maps to "difficile", 2 to "hardcore", and any other value to "normal".
        return selectedDiff == 1 ? "difficile" : selectedDiff == 2 ? "hardcore" : "normal";
    }

    void ApplyEnv(ProcessStartInfo psi, string role, bool useRelay, string nick, string code)
    {
        // These defaults only matter in direct coop, where they become IE3_COOP_ADDRESS and
        // IE3_COOP_PORT.
        string ipOnly = string.IsNullOrWhiteSpace(txtDirectIp.Text) ? "127.0.0.1" : txtDirectIp.Text.Trim();
        string portOnly = string.IsNullOrWhiteSpace(txtDirectPort.Text) ? "24873" : txtDirectPort.Text.Trim();

        // ProcessStartInfo.EnvironmentVariables starts as a copy of the launcher's own
        // environment. The values set here override it, and the removals below keep the inherited
        // mode, room and voice variables out unless this method sets them again.
        psi.EnvironmentVariables["IE3_UNIQUE_CONSOLE_ID"] = "1";

        psi.EnvironmentVariables["IE3_DIFFICULTY"] = DifficultyEnv();
        psi.EnvironmentVariables["IE3_COOP_DIFFICULTY"] = DifficultyEnv();
        psi.EnvironmentVariables["IE3_VOICE_LINES"] = voicesEnabled ? "1" : "0";
        psi.EnvironmentVariables["IE3_UNLOCK_WIFI"]  = "0";
        psi.EnvironmentVariables["IE3_LOCKSTEP_DELAY"] = "2";
        // The chat relay is passed in every mode, solo included, using the same host and port as
        // the coop relay.
        psi.EnvironmentVariables["IE3_CHAT_RELAY"] = relayHost + ":" + relayPort;
        psi.EnvironmentVariables["IE3_CHAT_NICK"] = string.IsNullOrWhiteSpace(nick) ? "Joueur" : nick;
        psi.EnvironmentVariables["IE3_CHAT_GAME"] = activeGameIsCS ? "CS" : "IE3";
        psi.EnvironmentVariables.Remove("IE3_UDS_MODE");
        psi.EnvironmentVariables.Remove("IE3_COOP_RELAY");
        psi.EnvironmentVariables.Remove("IE3_COOP_ROOM");
        psi.EnvironmentVariables.Remove("IE3_CS_VOICE_ROOT");
        psi.EnvironmentVariables.Remove("IE3_VOICE_ROOT");

        // Dossiers voix optionnels, transmis au jeu seulement s'ils sont presents.
        string csVoiceDir = Path.Combine(GetCsDir(), "Chrono Stone Voice Edition");
        // The voice root is passed only if its "01 - Joueurs" subfolder exists. The IE3 voices are
        // looked for in "voix" first, then in "assets/voix".
        if (Directory.Exists(Path.Combine(csVoiceDir, "01 - Joueurs")))
            psi.EnvironmentVariables["IE3_CS_VOICE_ROOT"] = csVoiceDir;
        string ie3VoiceDir = Path.Combine(GetIe3Dir(), "voix");
        if (!Directory.Exists(ie3VoiceDir))
            ie3VoiceDir = Path.Combine(GetIe3Dir(), "assets", "voix");
        if (Directory.Exists(ie3VoiceDir))
            psi.EnvironmentVariables["IE3_VOICE_ROOT"] = ie3VoiceDir;

        // Solo returns here, so IE3_LOCKSTEP_V2, IE3_COOP_NICK and the connection variables are
        // never set for it.
        if (role == "solo")
        {
            psi.EnvironmentVariables["IE3_COOP_MODE"] = "solo";
            return;
        }
        psi.EnvironmentVariables["IE3_LOCKSTEP_V2"] = "1";
        psi.EnvironmentVariables["IE3_COOP_MODE"] = role;
        psi.EnvironmentVariables["IE3_COOP_NICK"] = nick;
        // Relay mode sends relay host:port plus the room code. Direct mode sends the IP and port
        // from the text boxes instead.
        if (useRelay)
        {
            psi.EnvironmentVariables["IE3_COOP_RELAY"] = relayHost + ":" + relayPort;
            psi.EnvironmentVariables["IE3_COOP_ROOM"] = code;
        }
        else
        {
            psi.EnvironmentVariables["IE3_COOP_ADDRESS"] = ipOnly;
            psi.EnvironmentVariables["IE3_COOP_PORT"] = portOnly;
        }
    }

    /// <summary>
    /// Runs the same check sequence as VerifyIe3Rom, but passes the parsed outputs back to the
    /// caller. When parsing fails, errorMsg is the parser's own message.
    /// </summary>
    bool VerifyChronoStonesRom(string path, out ulong foundTid, out string productCode, out bool isDecrypted, out string errorMsg)
    {
        if (!TryRead3dsRomInfo(path, out foundTid, out productCode, out isDecrypted, out errorMsg))
        {
            return false;
        }

        if (foundTid != CS_EXPECTED_TITLE_ID)
        {
            string region = foundTid == 0x0004000000136E00UL ? "\n(Vous avez sélectionné la version Brasier / Wildfire — il faut Tonnerre / Thunderflash EUR.)" : "";
            errorMsg = "Mauvais Title ID détecté !\n"
                     + "Attendu : 0004000000136D00 (Chrono Stones Tonnerre EUR — CTR-P-ARAP)\n"
                     + "Trouvé  : " + foundTid.ToString("X16") + (string.IsNullOrEmpty(productCode) ? "" : " (" + productCode + ")")
                     + region;
            return false;
        }

        if (!isDecrypted)
        {
            errorMsg = "La ROM Chrono Stones Tonnerre (0004000000136D00) est CHIFFRÉE !\nIl faut une ROM DÉCHIFFRÉE (.3ds ou .cia NoCrypto) pour que le jeu fonctionne.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The path saved in cs_data/rom_path.txt is tried first, then the same four-folder scan as
    /// FindRomPath. invalidDiag holds the first rejection that looks like this game, so the caller
    /// can explain it. A saved file that exists but fails takes precedence, because the scan only
    /// fills invalidDiag while it is still null.
    /// </summary>
    string FindChronoStonesRomPath(out string invalidDiag)
    {
        invalidDiag = null;
        string csDir = GetCsDir();
        string romPathFile = Path.Combine(csDir, "cs_data", "rom_path.txt");
        if (File.Exists(romPathFile))
        {
            try
            {
                // Any exception reading the saved path is swallowed, and the folder scan runs
                // anyway.
                string saved = File.ReadAllText(romPathFile).Trim();
                ulong savedTid; string savedCode; bool savedDecrypted; string savedErr;
                if (VerifyChronoStonesRom(saved, out savedTid, out savedCode, out savedDecrypted, out savedErr)) return saved;
                if (!string.IsNullOrEmpty(saved) && File.Exists(saved))
                    invalidDiag = Path.GetFileName(saved) + " :\n" + savedErr;
            }
            catch { }
        }
        string[] dirs = { Path.Combine(csDir, "ROM"), csDir, Path.Combine(baseDir, "ROM"), baseDir };
        foreach (string dir in dirs)
        {
            if (!Directory.Exists(dir)) continue;
            string[] files = Directory.GetFiles(dir, "*.3ds").Concat(Directory.GetFiles(dir, "*.cci")).Concat(Directory.GetFiles(dir, "*.cxi")).Concat(Directory.GetFiles(dir, "*.cia")).ToArray();
            foreach (string f in files)
            {
                ulong tid; string code; bool decrypted; string err;
                if (VerifyChronoStonesRom(f, out tid, out code, out decrypted, out err)) return f;
                string lower = Path.GetFileName(f).ToLowerInvariant();
                // Only the low 32 bits are compared, so updates and DLC of the same title are also
                // treated as near misses. For example, 0x0004000E00136D00 & 0xFFFFFFFF gives
                // 0x00136D00. After a parse failure tid may be 0, and then only the filename test
                // can match.
                ulong tidLow = tid & 0xFFFFFFFF;
                if (invalidDiag == null
                    && (lower.Contains("chrono")
                        || lower.Contains("thunderflash") || lower.Contains("wildfire")
                        || lower.Contains("tonnerre") || lower.Contains("brasier")
                        || tidLow == 0x00136D00 || tidLow == 0x00136E00))
                    invalidDiag = Path.GetFileName(f) + " :\n" + err;
            }
        }
        return null;
    }

    /// <summary>
    /// Copies the DLL shipped in the game folder into the 3dsrecomp folder under ApplicationData.
    /// The copy happens when that file is missing, differs in size, or is older than the source by
    /// more than 2 seconds. All errors are swallowed, so a locked destination just keeps the old
    /// copy.
    /// </summary>
    void EnsureChronoStonesDllInstalled()
    {
        try
        {
            string portableCsDll = Path.Combine(GetCsDir(), "0004000000136D00.dll");
            if (!File.Exists(portableCsDll))
                return;

            string recompDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "3dsrecomp");
            Directory.CreateDirectory(recompDir);
            string installedCsDll = Path.Combine(recompDir, "0004000000136D00.dll");
            bool needsCopy = !File.Exists(installedCsDll);
            if (!needsCopy)
            {
                FileInfo src = new FileInfo(portableCsDll);
                FileInfo dst = new FileInfo(installedCsDll);
                if (src.Length != dst.Length || src.LastWriteTimeUtc > dst.LastWriteTimeUtc.AddSeconds(2))
                    needsCopy = true;
            }
            if (needsCopy)
                File.Copy(portableCsDll, installedCsDll, true);
        }
        catch { }
    }

    bool CheckSystemPrerequisites()
    {
        // DwmNative.CanLoadDll probes whether vcruntime140.dll can be loaded.
        if (!DwmNative.CanLoadDll("vcruntime140.dll"))
        {
            if (ShowVrConfirmDialog(this, "COMPOSANT WINDOWS REQUIS", "MICROSOFT VISUAL C++ X64 MANQUANT",
                "Le composant Microsoft Visual C++ Redistributable (x64) n'est pas installé sur ce PC.\nIl est indispensable pour démarrer l'émulateur.\n\nOuvrir la page officielle Microsoft pour l'installer en 10 secondes ?",
                "TÉLÉCHARGER VC++ X64", VrStyle.GoldA))
            {
                try { Process.Start(new ProcessStartInfo { FileName = "https://aka.ms/vs/17/release/vc_redist.x64.exe", UseShellExecute = true }); } catch { }
            }
            // Returns false whether or not the user chose to open the download page, so the launch
            // always stops here.
            return false;
        }
        return true;
    }

    Process StartMonitoredGameProcess(ProcessStartInfo psi, bool isCs, string role, string romFile, string launchedSaveId,
                                      string rpcDetails, string rpcState, string rpcLargeText)
    {
        string gameLabel = isCs ? "Chrono Stones" : "Inazuma Eleven 3";
        // One log per session in the working directory, overwritten each time a game is started
        // through this method.
        string logPath = Path.Combine(psi.WorkingDirectory, "derniere_session.log");
        object logLock = new object();
        long loggedBytes = 0;
        // Redirecting stderr is what makes ErrorDataReceived fire, and it requires the
        // UseShellExecute = false that the caller sets.
        psi.CreateNoWindow = true;
        psi.RedirectStandardError = true;
        psi.StandardErrorEncoding = Encoding.UTF8;

        try
        {
            string logHeader = "=== PritaTo Launcher v" + LAUNCHER_VERSION + " | " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===\r\n"
                + "Jeu  : " + gameLabel + " (" + role + ")\r\n"
                + "OS   : " + Environment.OSVersion + "\r\n"
                + "ROM  : " + Path.GetFileName(romFile ?? "") + "\r\n"
                + "========================================================\r\n";
            // If writing the header fails, the log lines below are still appended.
            File.WriteAllText(logPath, logHeader, Encoding.UTF8);
        }
        catch { }

        DateTime sessionStart = DateTime.UtcNow;
        int hasExited = 0;
        // Only the first Interlocked.Exchange sees a nonzero value. That keeps CancelErrorRead and
        // Dispose to a single run, whether releaseProc is called from Exited or from the
        // BeginErrorReadLine failure path.
        int disposeCountdown = 2;
        Process gameProc = new Process { StartInfo = psi };
        Action releaseProc = () =>
        {
            if (Interlocked.Exchange(ref disposeCountdown, 0) == 0) return;
            try { gameProc.CancelErrorRead(); } catch { }
            try { gameProc.Dispose(); } catch { }
        };

        try
        {
            // Each stderr line is appended under logLock, with loggedBytes shared between this
            // handler and the exit handler.
            gameProc.ErrorDataReceived += (sender, eventArgs) => AppendLaunchLogData(logPath, eventArgs.Data, logLock, ref loggedBytes);
            gameProc.Exited += (sender, eventArgs) =>
            {
                AppendLaunchLogData(logPath, "[PritaTo] Jeu termine avec le code " + gameProc.ExitCode + " apres " + Math.Max(0, (int)(DateTime.UtcNow - sessionStart).TotalSeconds) + "s.", logLock, ref loggedBytes);
                // hasExited ensures the save-time and UI work below runs at most once. It also
                // tells the presence update at the end whether the game has already quit.
                if (Interlocked.Exchange(ref hasExited, 1) == 0)
                {
                    // Read now: releaseProc below disposes the process, after which ExitCode throws.
                    int exitCode = gameProc.ExitCode;
                    // Exited is raised off the UI thread, so the bookkeeping is marshalled to it
                    // with BeginInvoke. Inside, InvokeRequired normally reads false and
                    // OnGameExited runs directly.
                    BeginInvoke(new Action(() =>
                    {
                        AddSavePlaySeconds(isCs, launchedSaveId, (long)(DateTime.UtcNow - sessionStart).TotalSeconds);
                        string launchExeName = isCs ? "cs_v2.exe" : "boej_v2.exe";
                        // If the game executable is missing after the run, LocalInstallGuard is
                        // updated before CrashWatch sees the exit.
                        bool launchExeGone = !File.Exists(Path.Combine(gameProc.StartInfo.WorkingDirectory, launchExeName));
                        if (InvokeRequired)
                            BeginInvoke((Action)(() => OnGameExited(launchedSaveId)));
                        else
                            OnGameExited(launchedSaveId);

                        if (launchExeGone) { LocalInstallGuard.MarkRuntimeProtected(); LocalInstallGuard.HideDebugDirIfAntivirusNoticeSeen(); }

                        // When CrashWatch.ExplainExit returns true, nothing more is done.
                        // Otherwise a nonzero exit code calls FocusLocalInstallIfPack.
                        if (CrashWatch.ExplainExit(exitCode, gameLabel, logPath, isCs, launchExeGone))
                            return;
                        if (exitCode != 0) FocusLocalInstallIfPack();
                    }));
                }
                // releaseProc runs only after the exit code has been copied into exitCode.
                releaseProc();
            };
            // Exited is only raised when EnableRaisingEvents is true, and it must be set before
            // Start.
            gameProc.EnableRaisingEvents = true;
            // The counter is raised before Start, so a LaunchChronoStones check sees the game as
            // running from this point. If Start returns false, the increment is rolled back.
            Interlocked.Increment(ref runningGameCount);
            if (!gameProc.Start())
            {
                Interlocked.Decrement(ref runningGameCount);
                try { gameProc.Dispose(); } catch { }
                return null;
            }
            try { gameProc.BeginErrorReadLine(); }
            catch
            {
                // If the process dies in its first milliseconds, the Exited event may
                // beat BeginErrorReadLine.
                releaseProc();
            }
        }
        catch (Exception ex)
        {
            // The decrement is clamped at zero. The dialog covers Start throwing, and the caller
            // treats null as no launch.
            if (Interlocked.Decrement(ref runningGameCount) < 0) Interlocked.Exchange(ref runningGameCount, 0);
            try { gameProc.Dispose(); } catch { }
            ShowVrMessageDialog(this, "LANCEMENT IMPOSSIBLE", gameLabel.ToUpperInvariant(), "Windows n'a pas pu lancer l'exécutable du jeu :\n" + ex.Message + "\n\nVérifie que ton antivirus (Windows Defender) n'a pas mis le fichier en quarantaine.", VrStyle.RedA, VrIconKind.Warning);
            return null;
        }

        // CompareExchange with equal values is an atomic read of hasExited. Presence is only set
        // if the game has not already exited.
        if (discordRpc != null && Interlocked.CompareExchange(ref hasExited, 0, 0) == 0)
        {
            try { discordRpc.SetPresence(rpcDetails, rpcState, true, rpcLargeText); } catch { }
        }
        return gameProc;
    }

    /// <summary>
    /// role is "solo", "host" or "join". Each early return leaves nothing launched, and the ROM
    /// prompt can save a new path before the launch.
    /// </summary>
    void LaunchChronoStones(string role)
    {
        // Protection against double-click / repeated LAUNCH on both games.
        if (runningGameCount > 0)
        {
            ShowVrMessageDialog(this, "JEU DÉJÀ LANCÉ", "SESSION EN COURS",
                "Un jeu est déjà en cours d'exécution !\n" +
                "Ferme d'abord la fenêtre du jeu actuel avant d'en relancer un autre.",
                VrStyle.GoldA, VrIconKind.Info);
            return;
        }
        if (!CheckSystemPrerequisites()) return;
        string csDir = GetCsDir();
        string csExe = Path.Combine(csDir, "cs_v2.exe");
        if (!File.Exists(csExe)) { ShowVrMessageDialog(this, "FICHIER MANQUANT", "CHRONO STONES TONNERRE", "cs_v2.exe introuvable dans :\n" + csDir, VrStyle.RedA, VrIconKind.Warning); return; }

        string romDiag;
        string csRom = FindChronoStonesRomPath(out romDiag);
        if (csRom == null || !File.Exists(csRom))
        {
            // If the search found a file that looks like this game but failed verification, the
            // prompt shows why it was rejected.
            string prompt = romDiag != null
                ? "ROM Chrono Stones invalide détectée :\n\n" + romDiag + "\n\nVoulez-vous sélectionner votre ROM Chrono Stones Tonnerre EUR (.3ds / .cia déchiffrée) ?"
                : "ROM Chrono Stones Tonnerre EUR (Title ID 0004000000136D00) introuvable !\n\nVoulez-vous sélectionner votre fichier .3ds / .cia maintenant ?";
            if (!ShowVrConfirmDialog(this, "ROM CHRONO STONES REQUISE", "VÉRIFICATION DU FICHIER ROM", prompt, "SÉLECTIONNER LA ROM", VrStyle.GoldA)) return;
            using (var ofd = new OpenFileDialog { Title = "Sélectionner la ROM Chrono Stones Tonnerre EUR (0004000000136D00)", Filter = "ROM Nintendo 3DS (*.3ds;*.cci;*.cxi;*.cia)|*.3ds;*.cci;*.cxi;*.cia|Tous les fichiers (*.*)|*.*" })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                ulong selTid; string selCode; bool selDecrypted; string selErr;
                // The chosen file must pass the same verification, and it is saved to rom_path.txt
                // so FindChronoStonesRomPath tries it first next time.
                if (!VerifyChronoStonesRom(ofd.FileName, out selTid, out selCode, out selDecrypted, out selErr))
                {
                    ShowVrMessageDialog(this, "MAUVAISE ROM", "CHRONO STONES TONNERRE EUR", "ROM refusée !\n\n" + selErr, VrStyle.RedA, VrIconKind.Warning);
                    return;
                }
                csRom = ofd.FileName;
                try
                {
                    string csDataPath = Path.Combine(csDir, "cs_data");
                    Directory.CreateDirectory(csDataPath);
                    File.WriteAllText(Path.Combine(csDataPath, "rom_path.txt"), csRom);
                }
                catch { }
                RefreshRomAlertButton();
                if (heroPanel != null) heroPanel.Invalidate();
            }
        }

        string invite = SanitizeRoomCodeInput(txtRoomCode.Text);
        // With the relay on and no code entered, a host gets a fresh code that is also stored in
        // hostRoomCode. A join is refused instead.
        if (role != "solo" && chkUseRelay.Checked && string.IsNullOrEmpty(invite))
        {
            if (role == "host")
            {
                invite = GenerateRoomCode();
                hostRoomCode = invite;
                txtRoomCode.Text = invite;
            }
            else
            {
                ShowVrMessageDialog(this, "CODE DE SALLE REQUIS", "CONNEXION COOP ONLINE", "Entre le code de salle à 6 lettres donné par ton ami avant de rejoindre la partie !", VrStyle.GoldA, VrIconKind.Warning);
                return;
            }
        }

        string nick = string.IsNullOrWhiteSpace(txtNick.Text) ? (role == "solo" ? "Joueur" : role == "host" ? "Hote" : "Client") : txtNick.Text.Trim();
        SaveConfig();
        // A join skips the save backup and last-used stamp. Together with IE3_GUEST_SAVE_SANDBOX
        // and the "_coop_guest" save ID below, this keeps the session off the local save.
        if (role != "join")
        {
            BackupSaveData();
            TouchSaveLastUsed(CurrentActiveSaveId);
        }

        string portableData = GetActiveDataDir();
        // The active data folder is used when one is set; otherwise cs_data in the game folder.
        // Mods are only copied into an active data folder.
        string csDataDir = string.IsNullOrEmpty(portableData) ? Path.Combine(csDir, "cs_data") : portableData;
        Directory.CreateDirectory(csDataDir);
        if (!string.IsNullOrEmpty(portableData)) EnsureCsModsInDataDir(csDataDir);

        // The command line is the quoted ROM path, then --data, then --recompiled when the DLL is
        // present in the game folder.
        string csCmd = "\"" + csRom + "\" --data \"" + csDataDir + "\"";
        string pritaToCsDll = Path.Combine(csDir, "0004000000136D00.dll");
        if (File.Exists(pritaToCsDll)) csCmd += " --recompiled \"" + pritaToCsDll + "\"";

        // The DLL copy runs on the thread pool and is not awaited, so it can overlap the game
        // start.
        ThreadPool.QueueUserWorkItem(_ => EnsureChronoStonesDllInstalled());

        ProcessStartInfo psiCs = new ProcessStartInfo { FileName = csExe, Arguments = csCmd, WorkingDirectory = csDir, UseShellExecute = false };
        ApplyEnv(psiCs, role, chkUseRelay.Checked, nick, invite);
        if (role == "join") psiCs.EnvironmentVariables["IE3_GUEST_SAVE_SANDBOX"] = "1";
        string diffLabel = selectedDiff == 1 ? "Difficile (+5)" : selectedDiff == 2 ? "Hardcore (+10)" : "Normal";
        string csRpcDetails = role == "solo" ? "Chrono Stones — Mode Solo" : role == "host" ? "Chrono Stones — Coop Online (Hôte)" : "Chrono Stones — Coop Online (Invité)";
        string csRpcState = role == "solo" ? "60 FPS Natif • " + diffLabel : "60 FPS • Lockstep V2 • " + diffLabel;
        string csSaveId = role == "join" ? "_coop_guest" : CurrentActiveSaveId;
        Process csProc = StartMonitoredGameProcess(psiCs, true, role, csRom, csSaveId, csRpcDetails, csRpcState, "Inazuma Eleven GO Chrono Stones — PritaTo Online");
        // A null result means the start failed. The status label and window state are left
        // unchanged.
        if (csProc == null) return;

        string saveSuffix = role == "join" ? "  •  Save Solo protégée (Invité)" : "  •  Save : " + GetActiveSaveName();
        // The status text shows the room code only in relay coop, and always adds the save suffix.
        if (role == "solo")
            lblStatus.Text = "Chrono Stones Solo lancé !" + saveSuffix;
        else if (chkUseRelay.Checked)
            lblStatus.Text = (role == "host" ? "Chrono Stones — Salle créée : " : "Chrono Stones — Connexion salle : ") + invite + saveSuffix;
        else
            lblStatus.Text = "Chrono Stones Coop lancé !" + saveSuffix;
        if (minimizeOnLaunch) WindowState = FormWindowState.Minimized;
    }
}
