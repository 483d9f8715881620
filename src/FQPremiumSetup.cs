/*
 * Installs a bundled indicator, an automated trading robot and a native library into one trading
 * terminal's MQL5 data folder, and writes the device identity file that licensing uses. The form
 * finds candidate folders under the roaming AppData terminal directory and shows them in a
 * drop-down; the user can also browse to a folder. OnInstall validates the folder and asks for
 * confirmation. It extracts each file from the embedded zip, checks its SHA-256, copies it into
 * place, and then writes the identity. Every destination is recorded before it is touched, so a
 * failure at any step restores backed-up originals and deletes newly created files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Windows.Forms;
public sealed class FQPremiumSetup:Form{
 TextBox pathText; ComboBox terminalSelect; CheckBox confirm; Label status; ProgressBar progress; Button install;
 Dictionary<string,string> terminalPaths=new Dictionary<string,string>();
 Color gold=Color.FromArgb(213,179,93),dark=Color.FromArgb(14,17,23);
 /// <summary>
 /// Maps each payload file name to its expected SHA-256 as hex. The keys are also the zip entry
 /// names and must match the keys of dirs, because the install loop looks up hashes[item.Key].
 /// </summary>
 Dictionary<string,string> hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"FQ_ADAM V2.ex5","794865341D63E3F7F800F91FE30F2DEEC76D2088CB1004D13033D17B762DB112"},{"FQ_ADAM_EA_V2.ex5","42F161ACF76EF5E835E902A4383B0A22547BE3346097471B06DD068FC588D180"},{"libcrypto-1_1-x64.dll","E066E4BFFAD6BCBAADF405114A2966D8C62D2BF819026D40F3027A0618B9EB13"}};
 /// <summary>
 /// Maps each payload file to the MQL5 subfolder it is copied into.
 /// </summary>
 Dictionary<string,string> dirs=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"FQ_ADAM V2.ex5","Indicators"},{"FQ_ADAM_EA_V2.ex5","Experts"},{"libcrypto-1_1-x64.dll","Libraries"}};
 /// <summary>
 /// Returns 64 uppercase hex characters with the dashes removed; callers still compare ignoring
 /// case.
 /// </summary>
 static string Sha(byte[] bytes){using(SHA256 s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-","");}
 /// <summary>
 /// Treats a folder as an existing installation when any one of three marker files is present: the
 /// indicator, the bootstrap file or the public identity file. The root argument is the MQL5 folder
 /// itself.
 /// </summary>
 bool ProtectedInstallation(string root){ return File.Exists(Path.Combine(root,"Indicators","FQ_ADAM V2.ex5")) || File.Exists(Path.Combine(root,"Files","FQ_V2_LICENSE_BOOTSTRAP.txt")) || File.Exists(Path.Combine(root,"Files","FQ_V2_PUBLIC_ID.txt"));}
 /// <summary>
 /// The placeholder entry at index 0 is never a key in terminalPaths, so selecting it clears the
 /// path and disables Install.
 /// </summary>
 void UpdateSelectedTerminal(){ string key=terminalSelect.SelectedItem as string; string root; if(key==null || !terminalPaths.TryGetValue(key,out root)){pathText.Text="";install.Enabled=false;return;} pathText.Text=root; bool protectedInstall=ProtectedInstallation(root); install.Enabled=true; status.Text=protectedInstall?"ATUALIZAÇÃO DISPONÍVEL: indicador existente será preservado em backup.":"INSTALAÇÃO DISPONÍVEL: confira o MetaTrader escolhido."; status.ForeColor=protectedInstall?Color.Orange:Color.LightGreen; }
 /// <summary>
 /// Rebuilds the drop-down from scratch. It always puts the placeholder first, so real terminals
 /// start at index 1.
 /// </summary>
 void RefreshTerminals(){ string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MetaQuotes","Terminal"); terminalPaths.Clear(); terminalSelect.Items.Clear(); terminalSelect.Items.Add("Selecione o MetaTrader 5 de DESTINO..."); int count=0;
  // A subfolder counts as a terminal only if its MQL5 folder has both Indicators and Experts. The
  // broker name is the last path segment of the trimmed text in origin.txt, and it falls back to
  // "MetaTrader 5" when that file is missing, empty or unreadable. The label appends the first
  // eight characters of the folder name, so a folder named ABCDEFGHIJ shows as "[ABCDEFGH]".
  // Errors while scanning are swallowed and leave the list partly filled.
  try{ if(Directory.Exists(root)){ foreach(string d in Directory.GetDirectories(root)){ string mql=Path.Combine(d,"MQL5"); if(Directory.Exists(Path.Combine(mql,"Indicators")) && Directory.Exists(Path.Combine(mql,"Experts"))){ string broker="MetaTrader 5"; string origin=Path.Combine(d,"origin.txt"); if(File.Exists(origin)){ try{ string firm=File.ReadAllText(origin).Trim(); if(firm.Length>0) broker=new DirectoryInfo(firm).Name; }catch{} } string tail=new DirectoryInfo(d).Name; if(tail.Length>8) tail=tail.Substring(0,8); string label=broker+" ["+tail+"]"+(ProtectedInstallation(mql)?"  -  JÁ INSTALADO / ATUALIZÁVEL":"  -  DISPONÍVEL"); terminalPaths[label]=mql; terminalSelect.Items.Add(label); count++; } } } }catch{}
  // Setting SelectedIndex fires UpdateSelectedTerminal, which writes its own status. The count
  // message is assigned afterwards so that it is the text left showing, and Install is disabled
  // until a real selection is made.
  terminalSelect.SelectedIndex=0; if(count==0) status.Text="Nenhum MetaTrader 5 encontrado. Instale um MT5 de teste."; else status.Text=count.ToString()+" MetaTrader(s) encontrado(s). Selecione o destino acima."; status.ForeColor=Color.Gainsboro; install.Enabled=false; }
 /// <summary>
 /// Builds the fixed-size dialog. ESCOLHER accepts any folder and enables Install; the folder is
 /// only validated later, in OnInstall. The confirm checkbox is created checked and hidden.
 /// </summary>
 public FQPremiumSetup(){Text="TordeNia | FQ_ADAM V2";BackColor=dark;ForeColor=Color.Gainsboro;Font=new Font("Segoe UI",10);Width=692;Height=566;StartPosition=FormStartPosition.CenterScreen;MaximizeBox=false;FormBorderStyle=FormBorderStyle.FixedDialog;AddText("F I N A N C I A L   Q U A N T I C",24,19,640,32,18,gold,true);AddText("FQ_ADAM V2",24,67,640,53,29,Color.White,true);AddText("INSTALAÇÃO UNIVERSAL (TESTE)  /  METATRADER 5",24,119,640,27,11,gold,true);AddText("Escolha qualquer MetaTrader 5; atualizações têm confirmação e backup.",24,158,640,42,10,Color.FromArgb(242,185,106),true);AddText("MetaTrader 5 encontrado neste Windows",24,207,640,22,10,Color.Gainsboro,true); terminalSelect=new ComboBox(); terminalSelect.DropDownStyle=ComboBoxStyle.DropDownList; terminalSelect.BackColor=Color.FromArgb(33,36,43); terminalSelect.ForeColor=Color.White; terminalSelect.FlatStyle=FlatStyle.Flat; terminalSelect.Font=new Font("Segoe UI",10); terminalSelect.SetBounds(24,234,636,34); terminalSelect.SelectedIndexChanged+=delegate{UpdateSelectedTerminal();}; Controls.Add(terminalSelect); AddText("Pasta MQL5 de destino",24,281,640,20,9,Color.Gainsboro,true);pathText=new TextBox();pathText.Text="";pathText.SetBounds(24,308,500,31);pathText.BorderStyle=BorderStyle.FixedSingle;pathText.BackColor=Color.FromArgb(33,36,43);pathText.ForeColor=Color.White;pathText.ReadOnly=true;Controls.Add(pathText);Button browse=AddButton("ESCOLHER",534,306,126,35,false);browse.Click+=delegate{using(FolderBrowserDialog f=new FolderBrowserDialog()){f.Description="Selecione a pasta de dados MQL5 do MetaTrader 5 que deseja instalar ou atualizar.";f.SelectedPath=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);if(f.ShowDialog(this)==DialogResult.OK){pathText.Text=f.SelectedPath;bool protectedInstall=ProtectedInstallation(pathText.Text);install.Enabled=true;status.Text=protectedInstall?"ATUALIZAÇÃO DISPONÍVEL: backup e confirmação obrigatórios.":"Pasta escolhida. O destino será validado antes da instalação.";status.ForeColor=protectedInstall?Color.Orange:Color.Gainsboro;}}};confirm=new CheckBox();confirm.Text="Instalar o FQ_ADAM V2. Não iniciar negociação automaticamente.";confirm.SetBounds(24,359,640,30);confirm.ForeColor=Color.FromArgb(221,193,126);confirm.Checked=true;confirm.Visible=false;Controls.Add(confirm);progress=new ProgressBar();progress.SetBounds(24,387,636,16);progress.Minimum=0;progress.Maximum=100;progress.Style=ProgressBarStyle.Continuous;Controls.Add(progress);status=AddText("Localizando instalações MT5...",24,415,630,42,9,Color.Silver,false);install=AddButton("INSTALAR FQ_ADAM V2",24,463,279,48,true);install.Click+=OnInstall;Button cancel=AddButton("CANCELAR",325,463,151,48,false);cancel.Click+=delegate{Close();};
 // Must run after status, install and terminalSelect exist, because it writes to all three.
 RefreshTerminals();
}
Label AddText(string s,int x,int y,int w,int h,int font,Color color,bool bold){Label l=new Label();l.SetBounds(x,y,w,h);l.Text=s;l.ForeColor=color;l.Font=new Font("Segoe UI",font,bold?FontStyle.Bold:FontStyle.Regular);Controls.Add(l);return l;}
Button AddButton(string s,int x,int y,int w,int h,bool primary){Button b=new Button();b.Text=s;b.SetBounds(x,y,w,h);b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderSize=1;b.FlatAppearance.BorderColor=Color.FromArgb(141,113,58);b.BackColor=primary?gold:Color.FromArgb(28,31,38);b.ForeColor=primary?Color.Black:gold;b.Font=new Font("Segoe UI",10,FontStyle.Bold);Controls.Add(b);return b;}
/// <summary>
/// Buffers a whole stream in memory so the bytes can be hashed and then written out.
/// </summary>
static byte[] ReadBytes(Stream s){using(MemoryStream m=new MemoryStream()){s.CopyTo(m);return m.ToArray();}}
/// <summary>
/// Runs the whole installation on the UI thread. Application.DoEvents calls keep the label and
/// progress bar repainting, and Install stays disabled meanwhile to block re-entry.
/// </summary>
void OnInstall(object sender,EventArgs e){
 if(!confirm.Checked){MessageBox.Show(this,"Confirme a instalação do FQ_ADAM V2.","TordeNia");return;}
 string root=pathText.Text.Trim().Trim('"');
 // Requires a folder literally named MQL5 that contains Indicators and Experts.
 if(!Directory.Exists(root) || !string.Equals(new DirectoryInfo(root).Name,"MQL5",StringComparison.OrdinalIgnoreCase) || !Directory.Exists(Path.Combine(root,"Indicators")) || !Directory.Exists(Path.Combine(root,"Experts"))){MessageBox.Show(this,"Selecione a pasta MQL5 do MetaTrader. Use Arquivo > Abrir pasta de dados > MQL5.","Pasta de dados inválida",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
 string terminalRoot=Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MetaQuotes","Terminal"));
 string selectedMql=Path.GetFullPath(root);
 // Going two levels up from the MQL5 folder must give the current user's Terminal directory. For
 // example, ...\Roaming\MetaQuotes\Terminal\ABC\MQL5 passes, but a folder under another profile or
 // a portable terminal does not.
 string ownerRoot=Path.GetFullPath(Path.Combine(selectedMql,"..",".."));
 if(!string.Equals(ownerRoot,terminalRoot,StringComparison.OrdinalIgnoreCase)){MessageBox.Show(this,"Execute a instalacao na mesma conta Windows que abre o MetaTrader 5. A identidade segura pertence ao usuario do MT5.","Perfil Windows diferente",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
 bool protectedInstall=ProtectedInstallation(root);
 string ask=protectedInstall? "Você selecionou um MetaTrader que já possui o FQ_ADAM V2.\n\nInstalar agora SUBSTITUIRÁ o indicador existente pela versão oficial.\nA autorização anterior será preservada em backup; o indicador novo poderá solicitar nova aprovação no ELLADEX Atendimento.\nO EA também será atualizado. Feche o MetaTrader e interrompa operações antes de prosseguir.\n\nDestino: "+root+"\n\nDeseja atualizar e criar backup?" : "Confirmar instalação oficial neste MetaTrader?\n\nDestino: "+root+"\n\nO EA também será instalado. Deseja instalar?";
 if(MessageBox.Show(this,ask,"TordeNia | Confirmar instalação",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!= DialogResult.Yes) return;
// The runtime check happens before any file is written, so an exception here aborts with nothing
// to roll back.
try{ if(!FQVisualCRuntime.Installed()) FQVisualCRuntime.Require(); }catch(Exception vcex){ MessageBox.Show(this,vcex.Message,"Dependencia Visual C++",MessageBoxButtons.OK,MessageBoxIcon.Error); return; }
 // The temp folder gets a GUID name so it never collides with an earlier run. The backup folder
 // gets a timestamp down to milliseconds. The list done holds every path to undo, and backed maps
 // a path to its saved original.
 install.Enabled=false;progress.Value=0; string temp=Path.Combine(root,"Files","FQ_V2_install_"+Guid.NewGuid().ToString("N"));string backup=Path.Combine(root,"Files","FQ_V2_premium_backup_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));List<string> done=new List<string>();Dictionary<string,string> backed=new Dictionary<string,string>();
 try{
  status.Text="Preparando identidade segura no Windows…"; Application.DoEvents();
  string localIdentity=Path.Combine(root,"Files","FQ_V2_PUBLIC_ID.txt");
  string commonIdentity=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MetaQuotes","Terminal","Common","Files","FQ_V2_PUBLIC_ID.txt");
  // The callback is invoked by PreparePublicData and returns true only when the user answers Yes.
  string expectedIdentity=FQAutoDeviceIdentity.PreparePublicData(localIdentity,commonIdentity,delegate(){return MessageBox.Show(this,"A identidade anterior nao pode ser aberta pelo Windows. Deseja criar uma nova identidade segura, sem excluir a anterior? Sera necessaria nova aprovacao pelo ELLADEX Atendimento. O prazo da licenca sera preservado.","TordeNia | Recuperar identidade",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)==DialogResult.Yes;});
  Directory.CreateDirectory(temp);int i=0;
  using(Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("FQPayload"))
  {
   if(resource==null) throw new InvalidDataException("Arquivo incorporado não encontrado.");
   // leaveOpen is true, so the resource stream is disposed by the outer using block rather than by
   // the archive.
   using(ZipArchive archive=new ZipArchive(resource,ZipArchiveMode.Read,true))
   {
    foreach(KeyValuePair<string,string> f in hashes)
    {
     ZipArchiveEntry entry=archive.GetEntry(f.Key); if(entry==null)throw new InvalidDataException("Arquivo faltante: "+f.Key);
     byte[] data; using(Stream zipped=entry.Open()) data=ReadBytes(zipped);
     // A payload file whose hash does not match aborts the install before anything is copied into
     // the terminal folders.
     if(!string.Equals(Sha(data),f.Value,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Falha na verificação SHA-256: "+f.Key);
     // With three payload files the bar reaches 18, 31 and 44. Adding entries would push later
     // values past the bar's maximum of 100.
     File.WriteAllBytes(Path.Combine(temp,f.Key),data);i++;progress.Value=5+i*13;status.Text="Verificando "+f.Key;Application.DoEvents();
    }
   }
  }
  int n=0;
  foreach(KeyValuePair<string,string> item in dirs)
  {
   string dir=Path.Combine(root,item.Value);Directory.CreateDirectory(dir);string dest=Path.Combine(dir,item.Key);
   // An existing file is copied into backup before being overwritten; the backup folder is created
   // only when something needs saving.
   if(File.Exists(dest)){Directory.CreateDirectory(backup);string saved=Path.Combine(backup,item.Key);File.Copy(dest,saved,true);backed[dest]=saved;}
   // The destination is recorded before the copy, so a copy that fails halfway is still deleted or
   // restored by the rollback.
   done.Add(dest);File.Copy(Path.Combine(temp,item.Key),dest,true);
   // Re-hashes the file as written to disk, so a copy that did not land intact throws and triggers
   // the rollback.
   if(!string.Equals(Sha(File.ReadAllBytes(dest)),hashes[item.Key],StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Arquivo instalado diferente do original: "+item.Key);
   n++;progress.Value=44+n*18;status.Text="Instalando "+item.Key;Application.DoEvents();
  }
  string publicIdentity=Path.Combine(root,"Files","FQ_V2_PUBLIC_ID.txt");
  if(File.Exists(publicIdentity))
  {
     Directory.CreateDirectory(backup);string oldIdentity=Path.Combine(backup,"FQ_V2_PUBLIC_ID.txt");
     File.Copy(publicIdentity,oldIdentity,true);backed[publicIdentity]=oldIdentity;
  }
  done.Add(publicIdentity);File.WriteAllText(publicIdentity,expectedIdentity,System.Text.Encoding.ASCII);
  // Reads the file back in ASCII. Any non-ASCII character in the identity would not survive the
  // round trip and would fail this check.
  if(File.ReadAllText(publicIdentity,System.Text.Encoding.ASCII)!=expectedIdentity)throw new IOException("Não foi possível verificar a identidade pública.");
  string commonFiles=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MetaQuotes","Terminal","Common","Files");
  Directory.CreateDirectory(commonFiles);string commonPublic=Path.Combine(commonFiles,"FQ_V2_PUBLIC_ID.txt");
  string commonExisting=FQAutoDeviceIdentity.TryExisting(commonPublic);
  // The shared copy is written only when the existing lookup returns null or the same identity, so
  // a different terminal's shared identity is never overwritten.
  if(commonExisting==null || commonExisting==expectedIdentity){
   if(File.Exists(commonPublic)){Directory.CreateDirectory(backup);string commonOld=Path.Combine(backup,"FQ_V2_PUBLIC_ID_COMMON.txt");File.Copy(commonPublic,commonOld,true);backed[commonPublic]=commonOld;}
   done.Add(commonPublic);File.WriteAllText(commonPublic,expectedIdentity,System.Text.Encoding.ASCII);
   if(File.ReadAllText(commonPublic,System.Text.Encoding.ASCII)!=expectedIdentity)throw new IOException("Não foi possível verificar a identidade pública compartilhada.");
  } else {
   MessageBox.Show(this,"A identidade comum de outro terminal foi preservada. O indicador deste terminal usara a identidade local. O Strategy Tester pode exigir suporte para atualizar sua identidade compartilhada.","TordeNia",MessageBoxButtons.OK,MessageBoxIcon.Information);
  }
  string oldBootstrap=Path.Combine(root,"Files","FQ_V2_LICENSE_BOOTSTRAP.txt");
  if(File.Exists(oldBootstrap))
  {
     Directory.CreateDirectory(backup);string oldBootstrapBackup=Path.Combine(backup,"FQ_V2_LICENSE_BOOTSTRAP.txt");
     // The bootstrap file is backed up and recorded before deletion, so a later failure restores
     // it from the backup.
     File.Copy(oldBootstrap,oldBootstrapBackup,true);backed[oldBootstrap]=oldBootstrapBackup;done.Add(oldBootstrap);File.Delete(oldBootstrap);
  }
  // Close runs after the completion dialog returns, and the finally block still executes
  // afterwards.
  progress.Value=100;status.Text="Arquivos verificados; identidade Windows preparada.";using(FQCompletion c=new FQCompletion())c.ShowDialog(this);Close();
 }
 catch(Exception ex)
 {
  // Walks every recorded path. Paths with a backup are restored from it, and files created by this
  // run are deleted. Each path's error is swallowed so the rest are still attempted.
  foreach(string fileName in done){try{if(backed.ContainsKey(fileName)) File.Copy(backed[fileName],fileName,true); else if(File.Exists(fileName))File.Delete(fileName);}catch{}}
  // status.Text still holds the last step reached, so it is captured before being overwritten and
  // reported as the failing stage.
  string step=status.Text; progress.Value=0;status.Text="Instalação não concluída: arquivos restaurados quando possível.";
  // The HResult is shown as eight hex digits, for example -2147024891 becomes 0x80070005.
  MessageBox.Show(this,"Erro na instalacao: "+ex.Message+"\nEtapa: "+step+"\nCodigo: 0x"+ex.HResult.ToString("X8"),"TordeNia",MessageBoxButtons.OK,MessageBoxIcon.Error);
 }
 finally { try { if(Directory.Exists(temp))Directory.Delete(temp,true);}catch{} install.Enabled=true;}
}
/// <summary>
/// STAThread is required for Windows Forms and for common dialogs such as FolderBrowserDialog.
/// </summary>
[STAThread] public static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new FQPremiumSetup());}
}
