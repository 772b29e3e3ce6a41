[Workspace]
Home=..\
Description=Order Entry Sample
AppSrcPath=.\AppSrc;.\AppSrc\Reports;
DdSrcPath=.\DDSrc
DataPath=.\Data
BitmapPath=.\Bitmaps
HelpPath=.\Help
IdeSrcPath=.\IdeSrc
ProgramPath=.\Programs
FileList=.\Data\Filelist.cfg
