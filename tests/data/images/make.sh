#!/bin/sh
# Makes the test images (64x48 JPEGs with GPS EXIF) with Debian's imagemagick and libimage-exiftool-perl.
#  P0430048.JPG: the image upload_procimage_dir processes; attitude as ReadImageExif reads it for non-Anafi images:
#    GPSImgDirection = course (0), GPSTrack = roll (0), GPSDestDistance = pitch (297.72 = -62.28 deg, which turns the
#    ARDUCAM's mount tilt to straight down: a nadir view), GPSAltitude = height above ground (30 m).
#  P0430049.JPG: position only (lat, lon, altitude), like a plain camera.
#  labels/P0430048.txt: two YOLO detections "class x y w h conf".
set -e
cd "$(dirname "$0")"
/usr/bin/convert -size 64x48 gradient:green-gray -quality 70 P0430048.JPG
/usr/bin/convert -size 64x48 gradient:blue-white -quality 70 P0430049.JPG
exiftool -q -overwrite_original -all= \
  -Model=ARDUCAM -ImageDescription=PRIVERIO -DateTimeOriginal="2024:04:30 14:05:10" \
  -GPSLatitude=36.1 -GPSLatitudeRef=N -GPSLongitude=84.2 -GPSLongitudeRef=W \
  -GPSAltitude=30 -GPSAltitudeRef=0 -GPSImgDirection=0 -GPSTrack=0 -GPSDestDistance=297.72 P0430048.JPG
exiftool -q -overwrite_original -all= \
  -Model=ARDUCAM -DateTimeOriginal="2024:04:30 14:06:00" \
  -GPSLatitude=36.1012 -GPSLatitudeRef=N -GPSLongitude=84.2021 -GPSLongitudeRef=W \
  -GPSAltitude=276.5 -GPSAltitudeRef=0 P0430049.JPG
printf '0 0.5 0.5 0.05 0.1 0.91\n1 0.6 0.4 0.04 0.08 0.77\n' > labels/P0430048.txt
