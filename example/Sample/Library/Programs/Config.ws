[Workspace]
Home=..\
Description=Shared Library
AppSrcPath=.\AppSrc
BitmapPath=.\Bitmaps
