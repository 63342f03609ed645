#!/usr/bin/env bash
# Starts the FTP server the tests and the example talk to: vsftpd from Debian's packages, in the
# background on 127.0.0.1:2121, user ftptest, password ftptest, FTP root the user's home folder.
# Transfers are held to 1 MB/s so that a running fetch can be cancelled. A second run does no harm.
set -e
id ftptest >/dev/null 2>&1 || useradd -m -s /bin/sh ftptest
echo ftptest:ftptest | chpasswd
mkdir -p /var/run/vsftpd/empty
conf=/etc/vsftpd-pelbetor.conf
cat > $conf <<END
listen=YES
listen_address=127.0.0.1
listen_port=2121
local_enable=YES
write_enable=YES
anonymous_enable=NO
seccomp_sandbox=NO
background=YES
local_max_rate=1000000
END
pgrep -f "vsftpd $conf" >/dev/null || vsftpd $conf
