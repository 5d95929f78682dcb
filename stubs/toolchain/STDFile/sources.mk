################################################################################
# Automatically-generated file. Do not edit!
################################################################################

O_SRCS :=
C_SRCS :=
S_UPPER_SRCS :=
OBJ_SRCS :=
ASM_SRCS :=
OBJS :=
C_DEPS :=
S_UPPER_DEPS :=

# Every subdirectory with source files must be described here
SUBDIRS := \
FW \

