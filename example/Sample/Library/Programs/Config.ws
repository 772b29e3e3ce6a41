[Workspace]
Home=..\
Description=Shared Library
AppSrcPath=.\AppSrc;.\AppSrc\Shared
BitmapPath=.\Bitmaps
